namespace Raldator.LibUtils
{
    using System.Data.OleDb;
    using System.Security.Principal;
    using System.Web;
    using System.Web.UI;
    using System.Windows.Forms;
    using System.Xml.Xsl;
    using iTextSharp.text;
    using iTextSharp.text.pdf;
    using iTextSharp.text.xml;
    using Allies.PostCoderNet;
    using System.Net.Mail;
}
