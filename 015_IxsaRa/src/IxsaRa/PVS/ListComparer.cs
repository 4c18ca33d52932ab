using System.Collections.Generic;

namespace IxsaRa.PVS
{
    public class ListComparer
    {
        public static bool AreAllListsEqual(List<List<ushort>> listOfLists)
        {
            // Check for cases where there are 0 or 1 lists, in which case they are trivially equal.
            if (listOfLists == null || listOfLists.Count <= 1)
            {
                return true;
            }

            // Check if all lists have the same length.
            int commonLength = listOfLists[0].Count;
            foreach (List<ushort> list in listOfLists)
            {
                if (list.Count != commonLength)
                {
                    return false;
                }
            }

            // Check if all lists have the same elements.
            foreach (List<ushort> firstList in listOfLists)
            {
                foreach (List<ushort> secondList in listOfLists)
                {
                    for (int i = 0; i < commonLength; i++)
                    {
                        if (firstList[i] != secondList[i])
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }
}
