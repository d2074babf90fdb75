<%@ Page Language="C#" Inherits="QuasaNo.PeachOnlineData" %>
