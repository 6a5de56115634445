public partial class ExpiredVersion
{
    protected global::System.Web.UI.WebControls.Label lblTechError;
}
