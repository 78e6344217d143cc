/*
 * Defines option objects that tag themselves with the FilterOptionsClass of the filter they
 * configure. The base class holds the tag, and each subclass constructor sets it to Bayes,
 * FirstAlert, RBL, RegEx or Lists. Only the RBL options carry extra settings, deep scan and exit
 * on hit, and both are fixed at construction.
 */
namespace MWP_API
{
    public class FilterOptionsBase
    {
        /// <summary>
        /// Which Filter to set options on
        /// </summary>
        public FilterOptionsClass m_Class;

        /// <summary>
        /// This constructor assigns no class, so m_Class holds the enum's default value unless a
        /// subclass constructor sets it.
        /// </summary>
        public FilterOptionsBase() { }
    }

    public class FilterOptionsBayes : FilterOptionsBase
    {
        public FilterOptionsBayes()
        {
            m_Class = FilterOptionsClass.Bayes;
        }
    }

    public class FilterOptionsFA : FilterOptionsBase
    {
        public FilterOptionsFA()
        {
            m_Class = FilterOptionsClass.FirstAlert;
        }
    }

    public class FilterOptionsRBL : FilterOptionsBase
    {
        public bool m_DeepScan;
        public bool m_ExitOnHit;
        /// <summary>
        /// Both flags are stored as given and remain public fields, so callers can still change
        /// them after construction.
        /// </summary>
        public FilterOptionsRBL(bool DeepScan, bool ExitOnHit)
        {
            m_Class = FilterOptionsClass.RBL;
            m_DeepScan = DeepScan;
            m_ExitOnHit = ExitOnHit;
        }
    }

    public class FilterOptionsRegEx : FilterOptionsBase
    {
        public FilterOptionsRegEx()
        {
            m_Class = FilterOptionsClass.RegEx;
        }
    }

    public class FilterOptionsLists : FilterOptionsBase
    {
        public FilterOptionsLists()
        {
            m_Class = FilterOptionsClass.Lists;
        }
    }

}
