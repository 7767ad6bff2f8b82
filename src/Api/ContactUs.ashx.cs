/*
 * Handles a contact form posted as JSON. It refuses requests whose Referer host differs from the
 * request host, deserializes the body into ContactUsPostData and builds an HTML-encoded mail body.
 * SMTP settings come from appSettings, and the password is first passed through
 * SecurityUtil.DESDecrypt. MailUtil then sends the mail to the addresses in
 * CONSTANTNOTIFICATIONMAIL. Each outcome is answered with a JSON object carrying IsSuccess and
 * Message, and a failed send also appends the body to a per-day file under App_Data.
 */
using com.evmetra.mongopro.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;

namespace com.evmetra.mongopro.Api
{
    /// <summary>
    /// ContactUs 的摘要描述
    /// </summary>
    public class ContactUs : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            // A missing Referer header is refused just like one from another host. The host
            // comparison ignores case, so hosts that differ only in letter case still match.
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
            // An empty body stops here, so DeserializeObject is never given an empty string.
            if (string.IsNullOrEmpty(postData))
            {
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = false, Message = "Data is empty!" }));
                return;
            }
            ContactUsPostData data = JsonConvert.DeserializeObject<ContactUsPostData>(postData);
            // Each missing setting falls back to an empty string rather than null. MailUtil then
            // treats an unparseable port as 0 and an empty account as no credentials.
            string smtpServer = ConfigurationManager.AppSettings["SMTPSERVER"] != null ? ConfigurationManager.AppSettings["SMTPSERVER"].ToString() : string.Empty;
            string smtpPort = ConfigurationManager.AppSettings["SMTPPORT"] != null ? ConfigurationManager.AppSettings["SMTPPORT"].ToString() : string.Empty;
            string smtpAccount = ConfigurationManager.AppSettings["SMTPACCOUNT"] != null ? ConfigurationManager.AppSettings["SMTPACCOUNT"].ToString() : string.Empty;
            string smtpPassword = ConfigurationManager.AppSettings["SMTPPASSWORD"] != null ? ConfigurationManager.AppSettings["SMTPPASSWORD"].ToString() : string.Empty;
            string senderAddress = ConfigurationManager.AppSettings["SENDEREMAIL"] != null ? ConfigurationManager.AppSettings["SENDEREMAIL"].ToString() : string.Empty;
            string senderName = ConfigurationManager.AppSettings["SENDERNAME"] != null ? ConfigurationManager.AppSettings["SENDERNAME"].ToString() : string.Empty;
            // DESDecrypt returns an empty string for a value shorter than 16 characters or one
            // that fails to decrypt. With an empty password, MailUtil sends without credentials
            // and without SSL.
            smtpPassword = SecurityUtil.DESDecrypt(smtpPassword);
            List<string> addresseeCollection = new List<string>();
            // Recipients are separated by ';', so "a;b" gives two To addresses.
            string[] addresseeSplit = ConfigurationManager.AppSettings["CONSTANTNOTIFICATIONMAIL"].ToString().Split(';');
            addresseeCollection.AddRange(addresseeSplit);

            MailUtil helper = new MailUtil(smtpServer, smtpPort);
            // User text is HTML-encoded because MailUtil sends the body as HTML by default. The
            // message is percent-decoded first, so the client is expected to send it URL-escaped:
            // "a%20b" becomes "a b". DataNodeCounter is an int and needs no encoding.
            string content = string.Format
                (
                    @"Gudab立即詢價客戶資料<br />
            From：{0}<br />
            姓名：{1}<br />
            Email：{2}<br />
            電話：{3}<br />
            Data Node數量：{4}<br />
            Comment or Question：{5}",
                    HttpUtility.HtmlEncode(data.From),
                    HttpUtility.HtmlEncode(data.Name),
                    HttpUtility.HtmlEncode(data.Email),
                    HttpUtility.HtmlEncode(data.Phone),
                    data.DataNodeCounter,
                    HttpUtility.HtmlEncode(Uri.UnescapeDataString(data.Message))
                );
            try
            {
                helper.Send(senderAddress, senderName, addresseeCollection, "Gudab立即詢價通知", content, smtpAccount, smtpPassword);
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = true, Message = "Thank you for your inquiry, our representative will contact you within 24hours." }));
            }
            catch
            {
                // The file name carries the local date as yyyyMMdd and the writer opens in append
                // mode. Every failure on the same day therefore lands in one file, one body after
                // another.
                using (StreamWriter writer = new StreamWriter(context.Server.MapPath("~/App_Data/" + string.Format("ContactUsMailFailure_{0}.txt", DateTime.Now.ToString("yyyyMMdd"))), true))
                {
                    writer.WriteLine(content);
                }
                context.Response.Write(JsonConvert.SerializeObject(new { IsSuccess = false, Message = "Email can not be sent, please contact the system administrator." }));
            }
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance per request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    #region Class:ContactUsPostData
    internal class ContactUsPostData
    {
        [JsonProperty(PropertyName = "from")]
        public string From { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }
        [JsonProperty(PropertyName = "phone")]
        public string Phone { get; set; }
        [JsonProperty(PropertyName = "dataNodeCounter")]
        public int DataNodeCounter { get; set; }
        [JsonProperty(PropertyName = "txtMessage")]
        public string Message { get; set; }
    } 
    #endregion
}
