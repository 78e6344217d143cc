/*
 * Holds database version and record-count figures read from a DB_METRICS XML document, and flags
 * an update when the from and to versions differ.
 */
namespace MWP_API
{
    using System;
    using System.Xml;

    public class MWPdatabaseMetrics
    {
        public bool m_UpdateRequired;
        public int m_CacheCount;
        public int m_CorpusCount;
        public int m_FriendsCount;
        public int m_BlackCount;
        public string m_DBfromVersion = "???";
        public string m_DBtoVersion = "???";

        /// <summary>
        /// With no XML, the versions stay "???", all counts stay 0 and no update is required.
        /// </summary>
        public MWPdatabaseMetrics()
        {
            m_UpdateRequired = false;
        }

        public MWPdatabaseMetrics(XmlDocument Metrics)
        {
            m_DBfromVersion = Metrics.SelectSingleNode("DB_METRICS/FROM_VERSION").InnerXml;
            m_DBtoVersion = Metrics.SelectSingleNode("DB_METRICS/TO_VERSION").InnerXml;
            m_UpdateRequired = false;
            // This is an ordinal string comparison, so "1.0" and "1.00" count as different and
            // require an update.
            if (m_DBfromVersion != m_DBtoVersion)
            {
                m_UpdateRequired = true;
            }
            // A missing node throws NullReferenceException. Non-numeric text throws
            // FormatException, and a value beyond the int range throws OverflowException.
            m_CacheCount = Convert.ToInt32(Metrics.SelectSingleNode("DB_METRICS/CACHECOUNT").InnerXml);
            m_CorpusCount = Convert.ToInt32(Metrics.SelectSingleNode("DB_METRICS/CORPUSCOUNT").InnerXml);
            m_FriendsCount = Convert.ToInt32(Metrics.SelectSingleNode("DB_METRICS/FRIENDSCOUNT").InnerXml);
            m_BlackCount = Convert.ToInt32(Metrics.SelectSingleNode("DB_METRICS/BLACKCOUNT").InnerXml);
        }
        
        /// <summary>
        /// This returns the public field, so code that writes m_UpdateRequired directly changes
        /// what this property reports.
        /// </summary>
        public bool UpdateRequired {
            get {
                return m_UpdateRequired;
            }
        }
    }
}
