/*
 * Master page that, on each load, adds a stylesheet link and three script tags to the page head
 * and then shows the page title in a literal. The title is kept in ViewState with a built-in
 * default, so a value a content page sets before this Page_Load runs is the one displayed.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

public class App_Master_Default : System.Web.UI.MasterPage
{
    protected Literal litTitle;
    protected ContentPlaceHolder cphHead;
    protected ScriptManager sMgr;
    protected HyperLink hlLogo;
    protected ContentPlaceHolder cphLeft;
    protected ContentPlaceHolder cphCenter;
    protected ContentPlaceHolder cphRight;
    protected HtmlForm aspnetForm;

    /// <summary>
    /// Runs on every request, postbacks included, because head controls added in code are not
    /// recreated automatically and must be added again each time.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        HtmlGenericControl HgcCss = new HtmlGenericControl();
        HgcCss.TagName = "link";
        HgcCss.Attributes.Add("type", "text/css");
        HgcCss.Attributes.Add("rel", "stylesheet");
        HgcCss.Attributes.Add("media", "screen");
        // ResolveUrl turns the "~/" path into one rooted at the application, so the link works
        // from pages in any folder.
        HgcCss.Attributes.Add("href", Page.ResolveUrl("~/assets/css/jqModal.css"));
        Page.Header.Controls.Add(HgcCss);

        HtmlGenericControl HgcScript = new HtmlGenericControl();
        HgcScript.TagName = "script";
        HgcScript.Attributes.Add("type", "text/javascript");
        HgcScript.Attributes.Add("src", Page.ResolveUrl("~/assets/js/jQuery.js"));
        Page.Header.Controls.Add(HgcScript);

        // Tags render in the order they are added, so jQuery loads before the jqModal script that
        // follows it.
        HgcScript = new HtmlGenericControl();
        HgcScript.TagName = "script";
        HgcScript.Attributes.Add("type", "text/javascript");
        HgcScript.Attributes.Add("src", Page.ResolveUrl("~/assets/js/jqModal.js"));
        Page.Header.Controls.Add(HgcScript);

        HgcScript = new HtmlGenericControl();
        HgcScript.TagName = "script";
        HgcScript.Attributes.Add("type", "text/javascript");
        HgcScript.Attributes.Add("src", Page.ResolveUrl("~/assets/js/CaldaVel.js"));
        Page.Header.Controls.Add(HgcScript);

        this.litTitle.Text = this.PageTitle;
    }

    public string PageTitle
    {

        get
        {
            // When nothing is set, the getter stores the default through the setter, so the read
            // below never meets null; the default's HTML entity passes through the Literal
            // unchanged.
            if (ViewState["PageTitle"] == null)
            {
                PageTitle = "CaldaVel &reg; Secure Ad Hoc Transfer Module";
            }
            return ViewState["PageTitle"].ToString();
        }
        set
        {
            ViewState["PageTitle"] = value;
        }

    }

}
