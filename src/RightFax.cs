/*
 * Plain property bags with no logic: a SendRequest groups tags, recipients, a coversheet template
 * id and attachment URLs into one send job, SendResponse carries back its status and creation
 * time, and RootObject nests an Account and a User.
 */
using System.Collections.Generic;

// JSON classes of the RightFax REST API, with the members that Default.aspx.cs uses.
namespace Welleria.RightFax
{
    public class SendRequest
    {
        public Tags Tags { get; set; }
        public string Resolution { get; set; }
        public List<Recipient> Recipients { get; set; }
        public string CoversheetTemplateId { get; set; }
        public List<string> AttachmentUrls { get; set; }
    }

    public class Tags
    {
        public string Notes { get; set; }
        public string FromName { get; set; }
    }

    public class Recipient
    {
        public string Name { get; set; }
        public string Destination { get; set; }
    }

    public class SendResponse
    {
        public string Status { get; set; }
        public string CreateTime { get; set; }
    }

    public class Account
    {
        public string UserId { get; set; }
    }

    public class User
    {
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Has the shape the stub's account endpoint returns, Account.UserId and User.DisplayName,
    /// where both hold the Basic user name.
    /// </summary>
    public class RootObject
    {
        public Account Account { get; set; }
        public User User { get; set; }
    }
}
