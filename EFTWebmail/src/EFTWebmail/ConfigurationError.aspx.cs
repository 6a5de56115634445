/*
 * Shows a page listing any error messages held in application state under "Error", one bullet per
 * message; with no such entry the list stays empty.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public class ConfigurationError : System.Web.UI.Page
{
    protected Label lblTechError0;
    protected BulletedList ErrorBulletedList;
    protected Label lblTechError;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (Application["Error"] != null)
        {
            // The stored value must be a List<string>, or this cast throws.
            foreach (string s in ((List<string>)Application["Error"]))
            {
                ErrorBulletedList.Items.Add(s);
            }
        }
    }
}
