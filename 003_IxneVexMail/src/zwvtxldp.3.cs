/*
 * Drives the early stages of an IMAP session: opening the connection in implicit-TLS, STARTTLS or
 * plain form, checking the server greeting, reading advertised capabilities into shared flags,
 * learning the mailbox hierarchy delimiter, and writing command lines. Each step awaits the
 * base-class helpers in a fixed order, and the results land in inherited fields that other code
 * reads later.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxldp : zwvtxldz
{
    public async Task ConnectSslAsync()
    {
        await zbnibcfg();
        await zbnibcff();
    }

    public async Task StartTlsAsync()
    {
        await zbnibcfh();
        // The STARTTLS reply is read before zbnibcfg runs, so the exchange finishes on the
        // unencrypted stream first.
        await zbnibcfk("STARTTLS");
        await zbnibcfm();
        await zbnibcfg();
    }

    public async Task ConnectPlainAsync()
    {
        await zbnibcfh();
    }

    public async Task NegotiateSslAsync()
    {
        base.zvcswyvt.zytyldug();
        // The enabled protocol flags are passed as their integer value.
        await base.zvcswyvv.zsmepmfg(base.zvcswyvt.NativeSSLMode, (int)base.zvcswyvt.EnabledSslProtocols);
    }

    public async Task ReadGreetingAsync()
    {
        string text = (await base.zvcswyvv.zsmepmfb(2048)).ToString();
        // Matches "* OK" without regard to case, so "* ok" passes; any other greeting, such as "*
        // BYE", throws.
        if (text[0] != '*' || string.Compare(text, 0, "* OK", 0, "* OK".Length, true) != 0)
        {
            throw new MailServerException("BAD", text);
        }
    }

    public async Task ReadCapabilitiesAsync()
    {
        // All five flags are cleared first, so a capability missing from this reply never keeps an
        // earlier true value.
        base.zvcswywc = false;
        base.zvcswywd = false;
        base.zvcswywe = false;
        base.zvcswywf = false;
        base.zvcswywg = false;
        zbnibcdh("CAPABILITY");
        zwvtxlci[] array = await zbnibcfm();
        for (int i = 0; i < array.Length; i++)
        {
            string[] array2 = array[i].ToString().Trim().Split(" ".ToCharArray());
            string text = null;
            checked
            {
                for (int j = 0; j < array2.Length; j++)
                {
                    text = array2[j];
                    if (string.Compare(text, "IMAP4rev2", true) == 0)
                    {
                        base.zvcswywd = true;
                    }
                    else if (string.Compare(text, "AUTH=XOAUTH2", true) == 0)
                    {
                        base.zvcswywe = true;
                    }
                    else if (string.Compare(text, "AUTH=NTLM", true) == 0)
                    {
                        base.zvcswywf = true;
                    }
                    else if (string.Compare(text, "AUTH=CRAM-MD5", true) == 0)
                    {
                        base.zvcswywg = true;
                    }
                    else if (string.Compare(text, 0, "UTF8=", 0, "UTF8=".Length, true) == 0)
                    {
                        // Matches any token that starts with "UTF8=". For example, "IMAP4rev1
                        // AUTH=PLAIN UTF8=ACCEPT" sets only this flag.
                        base.zvcswywc = true;
                    }
                }
            }
        }
    }

    public async Task ReadHierarchyDelimiterAsync()
    {
        // LIST with an empty reference and an empty mailbox name asks for the hierarchy delimiter
        // without listing mailboxes.
        await zbnibcfk("LIST \"\" \"\"");
        zwvtxlci[] array = await zbnibcfm();
        if (array.Length != 0)
        {
            zwvtxldt zwvtxldt = new zwvtxldt(array[0]);
            zwvtxldt.zjdjyglb();
            zwvtxldt.zjdjyglc();
            zwvtxldt.zjdjygla();
            string text = (string)zwvtxldt.zjdjyglc().ztmkelqw;
            // An empty value, or no reply lines at all, leaves zvcswyvw unchanged.
            if (text.Length > 0)
            {
                base.zvcswyvw = text[0];
            }
        }
    }

    public async Task SendCommandAsync(string command)
    {
        zbnibcdg();
        // Prefixes zndgcllt and ends with CRLF: "A1" with "NOOP" gives "A1 NOOP\r\n". The line is
        // also kept in zvcswyvx.
        base.zvcswyvx = string.Format("{0} {1}\r\n", zndgcllt, command);
        await base.zvcswyvv.zsmepmeq(base.zvcswyvx);
    }
}
