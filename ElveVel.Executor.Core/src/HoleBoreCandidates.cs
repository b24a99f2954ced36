namespace ElveVel.Executor.Core
{
    using System.Collections.Generic;

    // Bore-face candidate ordering: the net-new candidates first in
    // ascending order, then the owned candidates in ascending order, then
    // the wizard candidates as given, each added once. Pure so the selection
    // order is testable apart from the add-in.
    public static class HoleBoreCandidates
    {
        // Candidate values in, ordered values out.
        public static List<double> Order(
            IEnumerable<double> netNew,
            IEnumerable<double> owned,
            IEnumerable<double> wizard)
        {
            List<double> list = new List<double>(netNew);
            // Duplicates inside netNew are kept; deduplication applies only to the owned and
            // wizard values appended after them.
            list.Sort();
            List<double> ownedList = new List<double>(owned);
            ownedList.Sort();
            foreach (double a in ownedList)
            {
                // Contains compares doubles exactly, so values differing in the last bit are both
                // kept.
                if (!list.Contains(a))
                {
                    list.Add(a);
                }
            }
            // Wizard values keep their given order and are not sorted.
            foreach (double a in wizard)
            {
                if (!list.Contains(a))
                {
                    list.Add(a);
                }
            }
            return list;
        }
    }
}
