/*
 * Displays the error message stored in session state under "Error", replacing a directory-lookup
 * failure with a friendlier message, and leaves the label empty when no error is stored.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

public class Error : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{
    protected Label lblTechError0;
    protected Label lblErrMsg;
    protected Label Label2;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (Session["Error"] != null)
        {
            lblErrMsg.Text = Session["Error"].ToString();
            // The case-sensitive substring check means only messages containing this exact phrase
            // are replaced.
            if (lblErrMsg.Text.Contains("specified domain either does not exist"))
            {
                lblErrMsg.Text = "Secure Ad Hoc Transfer (SAT) was unable to retrieve your e-mail address from the Active Directory server. Please contact your SAT or AD administrator.";
            }
        }
        else
        {
            lblErrMsg.Text = "";
        }
    }
}
