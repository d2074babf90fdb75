using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo
{
    partial class UpdateInvoice
    {
        private string[] pbsO = new string[0];
        private string[] stkO = new string[0];
        internal int _PostingUID;
        internal Database Pbodb;
        internal Recordset Infoset, Custset, Prodset, CsgnSet, CsgnAreaSet, PboSet;
        private double PrimaryGSTRate;
        private int GSTInvPrice;

        private double TaxpcDAO(string taxCode)
        {
            return taxCode == "G" ? PBS.xVal(Infoset.Fields["TaxRateG"].Value) : 0;
        }

        private bool EditRec(ref Recordset rs)
        {
            try { rs.Edit(); return true; }
            catch (Exception ex) { PBS.errorMessage = ex.Message; return false; }
        }

        private bool UpdateRec(ref Recordset rs)
        {
            try { rs.Update(); return true; }
            catch (Exception ex) { PBS.errorMessage = ex.Message; return false; }
        }

        private bool DeleteRec(ref Recordset rs)
        {
            try { rs.Delete(); return true; }
            catch (Exception ex) { PBS.errorMessage = ex.Message; return false; }
        }

        internal string UpdateCustomerOrderDX(string dx, string dbLocation)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
