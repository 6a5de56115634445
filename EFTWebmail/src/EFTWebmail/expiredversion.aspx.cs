/*
 * Fills an error label with a trial-mode notice that includes the transaction limit read from
 * Registration.MAXTRANS, and adds a note that a message was sent when the query string begins with
 * an "op" key.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using CaldaVel.EFTAdhoc.Services;

public partial class ExpiredVersion : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {

        // With no query string at all, the page shows the same trial notice as a non-"op" first
        // key.
        if (Request.QueryString.Count > 0)
        {
            // Only the name of the first key is compared and its value is ignored. For example,
            // "?op=x" gets the sent-then-expired text, but "?a=1&op=x" gets the plain notice.
            if (Request.QueryString.Keys.Get(0) == "op")
                lblTechError.Text = "Your message has been sent succesfully! However, the application has been expired, CaldaVel Ad Hoc Transfer Module is in Trial Mode, which limits the application to " + Registration.MAXTRANS + " transactions.   <br />Please contact sales or support for assistance.";
            else
                lblTechError.Text = "CaldaVel Ad Hoc Transfer Module is in Trial Mode, which limits the application to " + Registration.MAXTRANS + " transactions.   <br />&nbsp;Please contact sales or support for assistance.";
        }
        else
            lblTechError.Text = "CaldaVel Ad Hoc Transfer Module is in Trial Mode, which limits the application to " + Registration.MAXTRANS + " transactions.   <br />&nbsp;Please contact sales or support for assistance.";
    }
}
