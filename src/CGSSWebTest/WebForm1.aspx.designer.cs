namespace CGSSWebTest
{
    public partial class WebForm1
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected System.Web.UI.WebControls.Button Button1;

        protected System.Web.UI.WebControls.Button Button2;

        protected System.Web.UI.WebControls.Button Button3;

        protected System.Web.UI.WebControls.Button Button4;

        protected System.Web.UI.WebControls.TextBox TextBox2;

        protected System.Web.UI.WebControls.TextBox TextBox1;

        protected System.Web.UI.WebControls.TextBox TextBox3;
    }
}
