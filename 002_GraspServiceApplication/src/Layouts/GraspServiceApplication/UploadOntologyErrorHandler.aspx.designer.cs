namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class UploadOntologyErrorHandler
    {
        protected global::System.Web.UI.WebControls.Label ErrorText;
    }
}
