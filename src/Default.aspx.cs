/*
 * Lets a user upload one or more files with a message and a contact field, saves them on disk
 * under a year and month folder, and submits them as one fax job to a fax server's REST API.
 * Page_Load reads the app settings and, on first use, builds a shared HttpClient with a JSON
 * Accept header and Basic authorization. The upload click then gets the server user ID and checks
 * every posted file's type and size. It saves each file, posts it as an attachment, adds a text
 * log of request headers, and posts the job. Each attachment URL comes from the Location header of
 * its upload response. Errors go to lblError through showErrorDiv, and on success divForm is
 * hidden and divConfirm is shown.
 */
using System;
using System.Web;
using System.Web.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Globalization;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Welleria.RightFax;

/// <summary>
/// Where to start with this:
///      Step 1: Create an instance of RightFax.SendRequest
///      Step 2: Initialize Other Objects
///             Create an instance of Tags and initialize any custom tags
///             Create an instance of Recipient
///          Use use the upload control to attach files to an instance of SendRequest. See code below.
///          Create an instance of Receiver (Welleria.RightFax.Recipient).
///              Add receivers to the receivers list of SendRequest.
///      Step 3: Add tags to a SendRequest
///      Step 4: Add Attachments
/// </summary>

public partial class Default : System.Web.UI.Page
{
    //Global variables
    private static System.Net.Http.HttpClient client = null;
    /// <summary>
    /// Root folder for saved uploads; paths are built by string concatenation, so it must end with
    /// a separator, as the default does.
    /// </summary>
    protected string _baseDir = null; //Get from config = null;  //use universal storage filepath
    protected string _dropDir = null; //Get from config = null;  //use universal storage filepath
    /// <summary>
    /// Destination given to the single recipient of every job.
    /// </summary>
    protected string _rfToFaxNo = null; //Get from config = "100"; Rx Intake Report Defined on RightFax Server
    protected string _rfCoverTpl = null; //Get from config = "^000000D.pcl";
    /// <summary>
    /// Comma-separated extensions without dots, lowercased in Page_Load; entries are compared
    /// exactly after Split, so they must not contain spaces.
    /// </summary>
    protected string _fileTypes = null; //Get from config
    /// <summary>
    /// Page fields live for one request, so this is resolved again by loadRFUserID on each upload
    /// postback and sent as the userID query parameter on attachment posts.
    /// </summary>
    protected string _userID = null;
    protected string _userName = null;
    /// <summary>
    /// Byte limit for each posted file, compared with ContentLength.
    /// </summary>
    protected long _maxFileSize = 0;
    /// <summary>
    /// Upper bound on Request.Files.Count for one upload.
    /// </summary>
    protected int _maxFiles = 0;

    // ***** Direct Page Properties ******//
    new protected System.Web.Profile.DefaultProfile Profile
    {
        get { return (System.Web.Profile.DefaultProfile)Context.Profile; }
    }

    new protected HttpApplication ApplicationInstance
    {
        get { return Context.ApplicationInstance; }
    }

    // ***** Event Handlers ****** //

    protected override void InitializeCulture()
    {
        // When the posted language field is present, it sets the page and thread cultures before
        // base processing, so resource lookups use that language. CreateSpecificCulture turns a
        // neutral name such as "fr" into a specific culture for formatting, while the UI culture
        // keeps the name as posted.
        if (Request.Form["ctl00$lstLocal"] != null)
        {
            String selectedLanguage = Request.Form["ctl00$lstLocal"];
            UICulture = selectedLanguage;
            Culture = selectedLanguage;
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(selectedLanguage);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(selectedLanguage);
        }
        base.InitializeCulture();
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        NameValueCollection AppSettings = WebConfigurationManager.AppSettings;

        // Load App Config Settings
        _baseDir = string.IsNullOrEmpty(AppSettings["BaseDir"]) ? "C:\\TEMP\\" : AppSettings["BaseDir"];
        _fileTypes = string.IsNullOrEmpty(AppSettings["AcceptedFileTypes"]) ? "" : AppSettings["AcceptedFileTypes"].ToLower();
        // A configured MsgDropDir is lowercased; the default is a DROP subfolder of _baseDir.
        _dropDir = string.IsNullOrEmpty(AppSettings["MsgDropDir"]) ? (_baseDir + "DROP\\") : AppSettings["MsgDropDir"].ToLower();

        string rfBaseURL = string.IsNullOrEmpty(AppSettings["RightFaxAPIBaseURL"]) ? "http://127.0.0.1/RightFax/" : AppSettings["RightFaxAPIBaseURL"];
        // Expected in the user:password form that is Base64-encoded into the Basic header below.
        string rfCredentials = string.IsNullOrEmpty(AppSettings["RightFaxSenderCredentials"]) ? "DEFAULT:" : AppSettings["RightFaxSenderCredentials"];
        _rfCoverTpl = string.IsNullOrEmpty(AppSettings["CoverPageTemplate"]) ? "^000000D.pcl" : AppSettings["CoverPageTemplate"];
        _rfToFaxNo = string.IsNullOrEmpty(AppSettings["ToFaxNumber"]) ? "100" : AppSettings["ToFaxNumber"];
        // Default is 1024000 bytes; a non-numeric setting makes long.Parse throw during page load.
        _maxFileSize = string.IsNullOrEmpty(AppSettings["MaxFileSize"]) ? 1024000 : long.Parse(AppSettings["MaxFileSize"]);
        _maxFiles = string.IsNullOrEmpty(AppSettings["MaxFiles"]) ? 1024000 : int.Parse(AppSettings["MaxFiles"]);

        /*************  Load RightFax parameters ******************/
        if (client == null)
        {
            // The client is static, so one instance serves every request in the app domain. It is
            // built only when none exists, so URL and credential settings read on later loads are
            // ignored until the application restarts.
            HttpClient newClient = new HttpClient();
            newClient.BaseAddress = new Uri(rfBaseURL); // set http api server url
            newClient.DefaultRequestHeaders.Accept.Clear();
            newClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json")); //Specify JSON data format
            newClient.DefaultRequestHeaders.Add("User-Agent", "ZZ RX Upload");

            //Build the authorization header needed for restful API.
            byte[] authBytes = System.Text.Encoding.ASCII.GetBytes(rfCredentials);
            // The header value is Base64 of the ASCII credentials; for example "u:p" (bytes 0x75
            // 0x3A 0x70) becomes "dTpw".
            newClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
            client = newClient; // shared only once its headers are set
        }
    }
    protected void btnUpload_Click(object sender, EventArgs e)
    {
        string errHoldstring = "";
        bool uploadFlag = true;

        if (_userID == null) { loadRFUserID(); }

        //Where to upload file.
        string uploadFilePath = _baseDir;
        DateTime currentdate = DateTime.Now;
        // Uploads are grouped by year and by upper-cased invariant month abbreviation, so a March
        // upload lands in _baseDir + year + "\MAR\".
        uploadFilePath = uploadFilePath + currentdate.Year + Path.DirectorySeparatorChar + currentdate.ToString("MMM", CultureInfo.InvariantCulture).ToUpper() + Path.DirectorySeparatorChar;

        // Only the first posted file's extension is used here, for the collision-check path;
        // GetFileName strips any client folder part some browsers send.
        string fileName = oFile.PostedFile.FileName;
        fileName = Path.GetFileName(fileName); //IE6 file path issue
        string extFile = Path.GetExtension(fileName).ToLower(); //.ToLower
        string uploadFile;

        HttpFileCollection uploadedFiles = Request.Files;

        if (uploadedFiles.Count <= _maxFiles)
        {
            if (!System.IO.Directory.Exists(uploadFilePath))
            {
                System.IO.Directory.CreateDirectory(uploadFilePath);
            }

            // This tick-based key names the saved files and the tracking log, and it is shown to
            // the user as the reference number.
            string uploadKD = DateTime.UtcNow.Ticks.ToString();

            // Only the "_0" name is checked. Up to 10 retries take a fresh tick value with a "_1"
            // suffix, giving names like "<ticks>_1_0.pdf"; if the file still exists, a generic
            // error is shown.
            uploadFile = uploadFilePath + uploadKD + "_0" + extFile;
            int safeTrapCounter = 10;
            while (File.Exists(uploadFile) && safeTrapCounter > 0)
            {
                safeTrapCounter--;
                uploadKD = DateTime.UtcNow.Ticks.ToString() + "_1";
                uploadFile = uploadFilePath + uploadKD + "_0" + extFile;
            }
            if (File.Exists(uploadFile)) { showErrorDiv("glyphicon-warning-sign", " " + GetGlobalResourceObject("LocalizedText", "ErrGenUpload").ToString()); }
            else
            {
                //This loop is to test validity of files
                for (int i = 0; i < uploadedFiles.Count; i++)
                {
                    fileName = uploadedFiles[i].FileName;
                    fileName = Path.GetFileName(fileName); //IE6 file path issue
                    extFile = Path.GetExtension(fileName).ToLower();
                    // Leading dots are trimmed before the lookup, so "Scan.PDF" gives ".pdf" and
                    // then "pdf".
                    if (_fileTypes.Split(',').Contains(extFile.Trim('.')))
                    {
                        if (uploadedFiles[i].ContentLength > _maxFileSize)
                        {
                            // Each failing file adds an encoded name and a localized message
                            // ending in a break, so all bad files are reported together. Any
                            // failure clears uploadFlag, so nothing is saved or sent.
                            errHoldstring = errHoldstring + "'" + HttpUtility.HtmlEncode(fileName) + "' " + GetGlobalResourceObject("LocalizedText", "ErrFileSize").ToString() + "</br>";
                            uploadFlag = false;
                        }
                    }
                    else
                    {
                        errHoldstring = errHoldstring + "'" + HttpUtility.HtmlEncode(fileName) + "' " + GetGlobalResourceObject("LocalizedText", "ErrFileType").ToString() + "</br>";
                        uploadFlag = false;
                    }
                }

                if (uploadFlag)  //If a valid local file that will be uploaded exists, create SendRequest and RightFax Tags object
                {
                    try
                    {
                        SendRequest faxJob = new SendRequest();

                        //Fill in Tags.
                        Tags thisRFTags = new Tags();
                        // The typed message and contact field travel as job tags.
                        thisRFTags.Notes = oMsg.Text;  //NOTES tag

                        //The FromName tag is a good way to tell where this request originated.
                        thisRFTags.FromName = FromEmail.Text;

                        //Create a Receiver
                        Recipient thisRFReceiver = new Recipient();
                        thisRFReceiver.Name = "CPR Inbound RXUpload";
                        thisRFReceiver.Destination = _rfToFaxNo;

                        //Put all the bits and pieces together in the SendRequest
                        faxJob.Tags = thisRFTags;  //The tags we just created
                        faxJob.Resolution = "FINE"; //Normal|Fine
                        faxJob.Recipients = new List<Recipient>(); //creates a list object
                        faxJob.Recipients.Add(thisRFReceiver); //adds the receiver to the list 
                        faxJob.CoversheetTemplateId = _rfCoverTpl;
                        faxJob.AttachmentUrls = new List<string>();  //creates a list of attachments
                        for (int i = 0; i < uploadedFiles.Count; i++)
                        {
                            HttpPostedFile PreviewFile = uploadedFiles[i];
                            fileName = Path.GetFileName(PreviewFile.FileName);
                            extFile = Path.GetExtension(fileName).ToLower();
                            // Each file is saved as key + "_" + index + extension, so index 2 of
                            // "a.tif" becomes "<key>_2.tif". Zero-length entries are skipped,
                            // which can leave gaps in the indices.
                            uploadFile = uploadFilePath + uploadKD + "_" + i + extFile;
                            if (PreviewFile.ContentLength > 0)
                            {
                                PreviewFile.SaveAs(uploadFile); //save file before sending
                                // UploadAttachment re-reads the saved file and returns the server
                                // URL that the job references.
                                faxJob.AttachmentUrls.Add(UploadAttachment(uploadFile));
                            }
                        }
                        // The tracking log is always the last attachment.
                        faxJob.AttachmentUrls.Add(UploadTrackingLog(uploadKD)); //adds the file URI that was returned from UploadTrackingLog()

                        string sendResult = sendFax(faxJob);  //Send Job to Server

                        // Fill Page Confirmation items and display
                        lblUploadResult.Text = GetGlobalResourceObject("LocalizedText", "MsgSuccess").ToString() +
                           " <p class='lead text-center'>" + uploadKD + "</p>" +
                           "<!--" + sendResult + ":" + _userID + " -->";
                        divForm.Visible = false;
                        divConfirm.Visible = true;
                    }
                    catch (Exception)
                    {
                        showErrorDiv("glyphicon-warning-sign", GetGlobalResourceObject("LocalizedText", "ErrGenError").ToString());
                    }
                }
                else
                {
                    showErrorDiv("glyphicon-exclamation-sign", errHoldstring);
                }
            }
        }
        else
        {
            showErrorDiv("glyphicon-exclamation-sign", String.Format(GetGlobalResourceObject("LocalizedText", "ErrFileCount").ToString(), _maxFiles));
        }
    }

    // ***** Support Subroutins ******//
    private void showErrorDiv(string glyphicon, string errorString)
    {
        // Both arguments are inserted as markup, which is why callers HTML-encode file names
        // before passing them in.
        lblError.Text = "<span class='glyphicon " + glyphicon + "'></span> <span class='errortext'> " + errorString + "</span>";
        divError.Visible = true;
    }

    /// <summary>
    /// Builds a text log of the reference key and the filtered server variables, and posts it as a
    /// multipart part named refNo + ".txt". It returns the Location header, and any non-success
    /// status throws to btnUpload_Click's catch.
    /// </summary>
    private string UploadTrackingLog(string refNo)
    {
        using (MultipartFormDataContent form = new MultipartFormDataContent())
        {
            string log = "RX Upload Tracking Data --- For Internal IT/CIS Use Only\r\n";
            log = log + "Ref #:  " + refNo + "\r\n";
            log = log + "----------------------------------\r\n";
            log = log + ClientHeaders("\r\n");
            StringContent content = new StringContent(log);
            content.Headers.Add("Content-Disposition", "form-data; name=\"file\"; filename=\"" + refNo + ".txt\"");
            form.Add(content, "text");

            // .Result blocks the page thread until the server answers.
            HttpResponseMessage response = client.PostAsync("API/Attachments?userID=" + _userID, form).Result;
            if (response.IsSuccessStatusCode) { return response.Headers.GetValues("Location").First(); }
            else { throw new Exception("Error 100"); }
        }
    }

    /// <summary>
    /// Streams the saved file as application/octet-stream under its own file name. Any 2xx status,
    /// including 201 Created, counts as success and yields the Location header.
    /// </summary>
    private string UploadAttachment(string uploadedFileUri)
    {
        using (MultipartFormDataContent form = new MultipartFormDataContent())
        {
            string FileName = Path.GetFileName(uploadedFileUri);
            FileStream fs = System.IO.File.OpenRead(uploadedFileUri);
            StreamContent content = new StreamContent(fs);
            content.Headers.Add("Content-Type", "application/octet-stream");
            content.Headers.Add("Content-Disposition", "form-data; name=\"file\"; filename=\"" + FileName + "\"");
            form.Add(content, "file", FileName);

            HttpResponseMessage response = client.PostAsync("API/Attachments?userID=" + _userID, form).Result;

            if (response.IsSuccessStatusCode) //attachments api returns 201 Created instead of 200 OK
            {
                return response.Headers.GetValues("Location").First();
            }
            else
            {
                throw new Exception("Error 101");
            }
        }
    }

    /// <summary>
    /// A GET on "API" is deserialized into RootObject to read Account.UserId and User.DisplayName.
    /// Any failure or non-success status resets both fields to null and returns false instead of
    /// throwing.
    /// </summary>
    protected bool loadRFUserID()
    {
        try
        {
            HttpResponseMessage response = client.GetAsync("API").Result;  //Retrieve API info
            if (response.IsSuccessStatusCode)
            {
                RootObject rfInfo = response.Content.ReadAsAsync<RootObject>().Result; //Retrieve default UserId
                _userID = rfInfo.Account.UserId;
                _userName = rfInfo.User.DisplayName;
                return true;
            }
            else { _userID = null; _userName = null; return false; }
        }
        catch (Exception)
        { _userID = null; _userName = null; return false; }
    }
    /// <summary>
    /// Makes the same call as loadRFUserID but returns the response's ToString text on a
    /// non-success status and lets exceptions propagate.
    /// </summary>
    protected string getRFUserID()
    {
        HttpResponseMessage response = client.GetAsync("API").Result;  //Retrieve API info
        if (response.IsSuccessStatusCode)
        {
            RootObject rfInfo = response.Content.ReadAsAsync<RootObject>().Result; //Retrieve default UserId
            return rfInfo.Account.UserId;
        }
        else
        {
            return response.ToString();
        }
    }

    /// <summary>
    /// Posts the job as JSON to api/sendjobs and returns "Status at CreateTime". A non-success
    /// status throws with the status code, and only InvalidCastException is turned into a returned
    /// message.
    /// </summary>
    protected string sendFax(SendRequest job)
    {
        string sendResult = null;
        try
        {
            HttpResponseMessage response = client.PostAsJsonAsync("api/sendjobs", job).Result;
            if (response.IsSuccessStatusCode)
            {
                SendResponse thisResult = response.Content.ReadAsAsync<SendResponse>().Result;
                sendResult = thisResult.Status + " at " + thisResult.CreateTime;
                thisResult = null;
            }
            else
            {
                throw new Exception("Error 200-" + response.StatusCode);
            }
        }
        catch (InvalidCastException ex)
        {
            sendResult = ex.Message;
        }
        return sendResult;
    }

    /// <summary>
    /// Concatenates each server variable whose name starts with HTTP_ or REMOTE_ as key=value
    /// followed by the delimiter, for example "HTTP_HOST=host\r\n", skipping the cookie and
    /// authorization headers.
    /// </summary>
    protected string ClientHeaders(string delimeter)
    {
        string sReturn = "";
        NameValueCollection serverVariables = Request.ServerVariables;

        for (int i = 0; i < serverVariables.Count; i++)
        {
            string sKey = serverVariables.GetKey(i);
            string sValue = serverVariables.Get(i);
            if (sKey == "HTTP_COOKIE" || sKey == "HTTP_AUTHORIZATION") { continue; }
            // The non-short-circuit | evaluates both tests; the result is the same as with ||.
            if ((sKey.StartsWith("HTTP_") | sKey.StartsWith("REMOTE_")))
            {
                sReturn = sReturn + sKey + "=" + sValue + delimeter;
            }
        }
        return sReturn;
    }
    protected void NewRequest_Click(object sender, EventArgs e)
    {
        // Redirecting to the same URL issues a fresh GET, so the form comes back empty with
        // divForm shown again.
        Response.Redirect(Request.RawUrl);
    }
}
