namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class TermStoreSelectDialog
    {
        protected global::System.Web.UI.WebControls.Label tss_termstore_label;

        protected global::System.Web.UI.WebControls.DropDownList tss_termstore;

        protected global::System.Web.UI.WebControls.Label tss_search_label;

        protected global::System.Web.UI.WebControls.HiddenField tss_termstoreguid;

        protected global::System.Web.UI.WebControls.HiddenField tss_selectedtermset;

        protected global::System.Web.UI.WebControls.HiddenField tss_selectedterm;

        protected global::System.Web.UI.WebControls.ListBox tss_basket;

        protected global::System.Web.UI.WebControls.Button tss_dialog_ok_button;

        protected global::System.Web.UI.WebControls.Button tss_dialog_cancel_button;
    }
}
