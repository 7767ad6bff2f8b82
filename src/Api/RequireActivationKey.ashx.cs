/*
 * Issues a time-limited download link by mail. It runs the same Referer-host and empty-body checks
 * as the contact handler, then deserializes name, email and dtype and validates them. VerifyUtil
 * supplies an activation key bound to the email, and a VerifyToDownload.aspx URL is built carrying
 * all four values. The link and a version label chosen from dtype go into an HTML mail, sent
 * through MailUtil to the requester's address alone.
 */
using com.evmetra.mongopro.Util;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Web;

namespace com.evmetra.mongopro.Api
{
    /// <summary>
    /// RequireActivationKey 的摘要描述
    /// </summary>
    public class RequireActivationKey : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            if (context.Request.UrlReferrer == null || !context.Request.UrlReferrer.Host.Equals(context.Request.Url.Host, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = false, Message = "Refuse to access!" }));
                return;
            }
            string postData = string.Empty;
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
            {
                postData = reader.ReadToEnd();
            }
            if (string.IsNullOrEmpty(postData))
            {
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = false, Message = "Data is empty!" }));
                return;
            }
            // DType is an int, so a body that omits dtype deserializes to 0 and passes the range
            // check as the first download type.
            DownloadPostData data = JsonConvert.DeserializeObject<DownloadPostData>(postData);
            if (string.IsNullOrEmpty(data.Name) || string.IsNullOrEmpty(data.Email))
            {
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = false, Message = "Please input name and email!" }));
                return;
            }
            // IsEmailFormat throws on a null address; the check above guarantees a non-empty
            // string here.
            if (!VerifyUtil.IsEmailFormat(data.Email))
            {
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = false, Message = "Email format is incorrect!" }));
                return;
            }
            // Exactly 0 to 3 are accepted, matching the strings "0" to "3" that Download accepts.
            if (data.DType != 0 && data.DType != 1 && data.DType != 2 && data.DType != 3)
            {
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = false, Message = "Only support windows and linux operating system files!" }));
                return;
            }
            // Generate activate key
            VerifyUtil helper = new VerifyUtil(data.Email);
            // The key encodes an expiry one day from now and a salt taken from this email.
            // Download later verifies it against the email carried in the link.
            string activateKey = helper.GetActivationKey();
            if (string.IsNullOrEmpty(activateKey))
            {
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = false, Message = "Get activation key failure!Please try again." }));
                return;
            }
            // ApplicationPath is "/" for a site-root application, and trimming the trailing '/'
            // avoids a double slash before VerifyToDownload.aspx; "/app" is kept as is. Name and
            // email are percent-escaped so that '&' or '+' cannot break the query string.
            string downloadLink = string.Format(@"{0}://{1}{2}/VerifyToDownload.aspx?name={3}&email={4}&dtype={5}&activationKey={6}",
                context.Request.Url.Scheme,
                context.Request.Url.Authority,
                context.Request.ApplicationPath == null ? string.Empty : context.Request.ApplicationPath.TrimEnd('/'),
                Uri.EscapeDataString(data.Name),
                Uri.EscapeDataString(data.Email),
                data.DType,
                activateKey
                );
            // The label defaults to the text for dtype 0, so only 1, 2 and 3 need branches.
            string dType = "Windows v3.4";
            if (data.DType == 1)
            {
                dType = "Linux v3.4";
            }
            else if(data.DType == 2)
            {
                dType = "Windows v3.6";
            }
            else if (data.DType == 3)
            {
                dType = "Linux v3.6";
            }

            string smtpServer = ConfigurationManager.AppSettings["SMTPSERVER"] != null ? ConfigurationManager.AppSettings["SMTPSERVER"].ToString() : string.Empty;
            string smtpPort = ConfigurationManager.AppSettings["SMTPPORT"] != null ? ConfigurationManager.AppSettings["SMTPPORT"].ToString() : string.Empty;
            string smtpAccount = ConfigurationManager.AppSettings["SMTPACCOUNT"] != null ? ConfigurationManager.AppSettings["SMTPACCOUNT"].ToString() : string.Empty;
            string smtpPassword = ConfigurationManager.AppSettings["SMTPPASSWORD"] != null ? ConfigurationManager.AppSettings["SMTPPASSWORD"].ToString() : string.Empty;
            string senderAddress = ConfigurationManager.AppSettings["SENDEREMAIL"] != null ? ConfigurationManager.AppSettings["SENDEREMAIL"].ToString() : string.Empty;
            string senderName = ConfigurationManager.AppSettings["SENDERNAME"] != null ? ConfigurationManager.AppSettings["SENDERNAME"].ToString() : string.Empty;
            // As in the contact handler, a short or undecryptable password becomes empty and the
            // mail goes out without credentials.
            smtpPassword = SecurityUtil.DESDecrypt(smtpPassword);

            MailUtil mailUtilHelper = new MailUtil(smtpServer, smtpPort);
            string subject = "Start your Gudab download";
            string content = string.Format
                (
                    @"Dear {0},<br /><br />
            Thank you very much for requesting our Gudab express.<br /><br />
            Here is your download link. Please click on the link to start downloading.<br /><br />
            Download version: {2}<br /><br />
            Download URL : <a href='{1}' target='_blank'>{1}</a><br /><br />
            Note: This link is only valid for 24 hours, please download timely.<br /><br />
            Enjoy!<br /><br />
            The Gudab team.<br /><br />
            Please do not reply to this email directly, if you encounter any issue downloading, please send us an email to service@mail.example",
                    HttpUtility.HtmlEncode(data.Name),
                    downloadLink,
                    dType                   
                );

            try
            {
                // The null argument leaves the CC list empty. isHtml keeps its default of true, so
                // the <br /> and anchor markup render.
                mailUtilHelper.Send(senderAddress, senderName, new System.Collections.Generic.List<string>() { data.Email }, subject, content, smtpAccount, smtpPassword, null);
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = true, Message = "Success!The download link has been sent to your mailbox." }));
            }
            catch
            {
                // Any exception from MailUtil ends here with a generic message, such as one from
                // bad SMTP settings or an address the mail library rejects. Unlike the contact
                // handler, nothing is logged.
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = false, Message = "Email can not be sent, please contact the system administrator." }));
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        #region Class:DownloadPostData
        /// <summary>
        /// Holds the shape of the JSON body; the lower-case keys name, email and dtype map onto
        /// these properties.
        /// </summary>
        public class DownloadPostData
        {
            [JsonProperty(PropertyName = "name")]
            public string Name { get; set; }
            [JsonProperty(PropertyName = "email")]
            public string Email { get; set; }
            [JsonProperty(PropertyName = "dtype")]
            public int DType { get; set; }
        } 
        #endregion
    }
}
