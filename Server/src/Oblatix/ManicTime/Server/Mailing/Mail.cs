/*
 * Holds the parts of an outgoing HTML message: sender, reply address, recipients, subject, body
 * and attachments. Each new instance starts with one inline PNG logo attachment, with content id
 * "logo".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Server.Web;

namespace Oblatix.ManicTime.Server.Mailing;

public class Mail
{
    public MailAddress From { get; set; }
    public MailAddress ReplyTo { get; set; }
    public List<MailAddress> To { get; }
    public string Subject { get; set; }
    public string HtmlContent { get; set; }
    public List<Attachment> Attachments { get; }

    public Mail()
    {
        To = new();

        // The logo is the first attachment; since the list has no setter, callers append further
        // attachments to it.
        Attachments =
        [
            GetLogo()
        ];
    }

    private Attachment GetLogo()
    {
        // The logo path is built from the content folder; the file is neither read nor checked
        // here.
        String assetsFolder = Path.Combine(FileServer.ContentFolder, "assets");
        return new Attachment
        {
            ContentId = "logo",
            ContentType = MediaTypes.ImagePng,
            FileName = Path.Combine(assetsFolder, "logo-128.png"),
            IsInline = true
        };
    }
}
