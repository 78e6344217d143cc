// New file: the query forms of the
// HTTP engines, with the same conditions as BuildSearchCriteria gives IMAP4 (new or read only, the
// date range, subject and sender text): the FindItem restriction that the EWS request builder
// (EwsRequestBuilder.Items.cs BuildFindItems) puts between the paging view and ParentFolderIds, and the
// OData $filter that the MS Graph engine (MsGraphProtocol.cs) puts in front of its other query options, and
// the WHERE terms that the Exchange WebDAV SEARCH (DavRequestBuilder.BuildSearchRequest) appends, and
// the search words of the Gmail messages list (the q parameter of the Gmail engine GmailApiProtocol).
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace IxneVexMail
{
    public sealed partial class GetMailInfosParamType
    {
        internal string BuildEwsQuery()
        {
            List<string> conditions = new List<string>();
            if ((m_option & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
                conditions.Add(EwsCompare("IsEqualTo", "message:IsRead", "false"));
            else if ((m_option & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
                conditions.Add(EwsCompare("IsEqualTo", "message:IsRead", "true"));

            if ((m_option & GetMailInfosOptionType.DateRange) == GetMailInfosOptionType.DateRange)
            {
                // MinValue and MaxValue mean the bound is open, as in BuildSearchCriteria.
                if (m_DateRange.SINCE > DateTimeOffset.MinValue)
                    conditions.Add(EwsCompare("IsGreaterThanOrEqualTo", "item:DateTimeReceived", m_DateRange.SINCE.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")));
                if (m_DateRange.BEFORE < DateTimeOffset.MaxValue)
                    conditions.Add(EwsCompare("IsLessThan", "item:DateTimeReceived", m_DateRange.BEFORE.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }

            if (!string.IsNullOrEmpty(m_SubjectContains))
                conditions.Add(EwsContains("item:Subject", m_SubjectContains));
            if (!string.IsNullOrEmpty(m_SenderContains))
                conditions.Add(EwsContains("message:From", m_SenderContains));

            if (conditions.Count == 0)
                return "";
            if (conditions.Count == 1)
                return "<Restriction>" + conditions[0] + "</Restriction>";
            return "<Restriction><t:And>" + string.Concat(conditions) + "</t:And></Restriction>";
        }

        /// <summary>
        /// "$filter=...&amp;" for the Graph messages query, or "" when no condition is set.
        /// </summary>
        internal string BuildGraphQuery()
        {
            List<string> conditions = new List<string>();
            if ((m_option & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
                conditions.Add("isRead eq false");
            else if ((m_option & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
                conditions.Add("isRead eq true");

            if ((m_option & GetMailInfosOptionType.DateRange) == GetMailInfosOptionType.DateRange)
            {
                if (m_DateRange.SINCE > DateTimeOffset.MinValue)
                    conditions.Add("receivedDateTime ge " + m_DateRange.SINCE.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                if (m_DateRange.BEFORE < DateTimeOffset.MaxValue)
                    conditions.Add("receivedDateTime lt " + m_DateRange.BEFORE.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            }

            if (!string.IsNullOrEmpty(m_SubjectContains))
                conditions.Add("contains(subject,'" + m_SubjectContains.Replace("'", "''") + "')");
            if (!string.IsNullOrEmpty(m_SenderContains))
                conditions.Add("contains(from/emailAddress/address,'" + m_SenderContains.Replace("'", "''") + "')");

            if (conditions.Count == 0)
                return "";
            return "$filter=" + Uri.EscapeDataString(string.Join(" and ", conditions)) + "&";
        }

        /// <summary>
        /// "AND ... " terms of the Exchange SQL WHERE clause, each ending in a space; "" when no
        /// condition is set.
        /// </summary>
        internal string BuildSqlCondition()
        {
            StringBuilder sql = new StringBuilder();
            if ((m_option & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
                sql.Append("AND \"urn:schemas:httpmail:read\" = false ");
            else if ((m_option & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
                sql.Append("AND \"urn:schemas:httpmail:read\" = true ");

            if ((m_option & GetMailInfosOptionType.DateRange) == GetMailInfosOptionType.DateRange)
            {
                if (m_DateRange.SINCE > DateTimeOffset.MinValue)
                    sql.Append("AND \"urn:schemas:httpmail:datereceived\" >= CAST(\"" + m_DateRange.SINCE.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\" as 'dateTime') ");
                if (m_DateRange.BEFORE < DateTimeOffset.MaxValue)
                    sql.Append("AND \"urn:schemas:httpmail:datereceived\" < CAST(\"" + m_DateRange.BEFORE.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\" as 'dateTime') ");
            }

            if (!string.IsNullOrEmpty(m_SubjectContains))
                sql.Append("AND \"urn:schemas:httpmail:subject\" LIKE '%" + m_SubjectContains.Replace("'", "''") + "%' ");
            if (!string.IsNullOrEmpty(m_SenderContains))
                sql.Append("AND \"urn:schemas:httpmail:from\" LIKE '%" + m_SenderContains.Replace("'", "''") + "%' ");
            return sql.ToString();
        }

        /// <summary>
        /// Gmail search words, URL-escaped, e.g. "is:unread after:2026/01/01 subject:(report)".
        /// </summary>
        internal string BuildGmailQuery()
        {
            List<string> words = new List<string>();
            if ((m_option & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
                words.Add("is:unread");
            else if ((m_option & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
                words.Add("is:read");

            if ((m_option & GetMailInfosOptionType.DateRange) == GetMailInfosOptionType.DateRange)
            {
                if (m_DateRange.SINCE > DateTimeOffset.MinValue)
                    words.Add("after:" + m_DateRange.SINCE.ToUnixTimeSeconds());
                if (m_DateRange.BEFORE < DateTimeOffset.MaxValue)
                    words.Add("before:" + m_DateRange.BEFORE.ToUnixTimeSeconds());
            }

            if (!string.IsNullOrEmpty(m_SubjectContains))
                words.Add("subject:(" + m_SubjectContains + ")");
            if (!string.IsNullOrEmpty(m_SenderContains))
                words.Add("from:(" + m_SenderContains + ")");
            return Uri.EscapeDataString(string.Join(" ", words));
        }

        private static string EwsCompare(string op, string field, string value)
        {
            return string.Format("<t:{0}><t:FieldURI FieldURI=\"{1}\"/><t:FieldURIOrConstant><t:Constant Value=\"{2}\"/></t:FieldURIOrConstant></t:{0}>", op, field, SecurityElement.Escape(value));
        }

        private static string EwsContains(string field, string value)
        {
            return string.Format("<t:Contains ContainmentMode=\"Substring\" ContainmentComparison=\"IgnoreCase\"><t:FieldURI FieldURI=\"{0}\"/><t:Constant Value=\"{1}\"/></t:Contains>", field, SecurityElement.Escape(value));
        }
    }
}
