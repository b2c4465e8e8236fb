using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

public partial class Default
{
    protected Label Step1;
    protected Label Step1Tag;
    protected Label Step1Title;
    protected Label Step1Desc;
    protected Label BrowseBtn;
    protected HtmlInputFile oFile;
    protected Label Step2;
    protected Label Step2Tag;
    protected Label Step2ContactTitle;
    protected TextBox FromEmail;
    protected Label Step2CtonactTag;
    protected Label Step2MsgTitle;
    protected TextBox oMsg;
    protected Label Step2MsgTag;
    protected Label Step3;
    protected Label Step3Tag;
    protected Label lblError;
    protected HtmlGenericControl divError;
    protected Button btnUpload;
    protected HtmlGenericControl divForm;
    protected Label Step4;
    protected Label Step4Tag;
    protected Label Step4ConfirmMsg;
    protected Label lblUploadResult;
    protected Panel frmConfirmation;
    protected Label Step4AnotherMsg;
    protected Button NewRequest;
    protected Label lblReqHeaders;
    protected Panel frmHeaders;
    protected HtmlGenericControl divConfirm;
}
