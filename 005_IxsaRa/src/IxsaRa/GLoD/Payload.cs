using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;
namespace IxsaRa.GLoD
{
    public class Payload
    {
        public int nodeId;
        public int objectId;
        public double error;

        /// <summary>
        /// The float error is widened to double, and grouping relies on the comparer's rounding
        /// rather than on exact equality.
        /// </summary>
        public Payload(int nodeId, int objectId, float error)
        {
            this.nodeId = nodeId;
            this.objectId = objectId;
            this.error = error;
        }
    }
    /// <summary>
    /// Values that are equal after rounding compare as 0, so a SortedDictionary using this comparer
    /// treats them as one key. At precision 6, 0.1234561 and 0.1234564 both round to 0.123456 and
    /// share a bucket.
    /// </summary>
    public class CustomErrorComparer : IComparer<double>
    {
            private readonly int decimalPrecision;
            private readonly bool descending;

            // Constructor to set precision and order
            public CustomErrorComparer(int precision = 6, bool descendingOrder = false)
            {
                decimalPrecision = precision;
                descending = descendingOrder;
            }

            // Custom comparison on error values rounded to the set precision
            public int Compare(double x, double y)
            {
                // Math.Round defaults to round-half-to-even.
                double roundedX = Math.Round(x, decimalPrecision);
                double roundedY = Math.Round(y, decimalPrecision);

                if (descending)
                {
                    // Compare in descending order by reversing the comparison
                    return roundedY.CompareTo(roundedX);
                }
                else
                {
                    // Compare in ascending order
                    return roundedX.CompareTo(roundedY);
                }
            }
    }
// Class wrapping a SortedDictionary keyed by error through the CustomErrorComparer class
    public class PayloadDictionary
    {
            public readonly SortedDictionary<double, List<Payload>> sortedDict;

            // Constructor that initializes the SortedDictionary with the custom comparer
            public PayloadDictionary(int precision = 6, bool descendingOrder = false)
            {
                sortedDict = new SortedDictionary<double, List<Payload>>(new CustomErrorComparer(precision, descendingOrder));
            }

            // Method to insert a Payload instance
            public void Insert(Payload instance)
            {
                double roundedError = Math.Round(instance.error, 6); // Round for custom precision ensurance

                // Look up the same rounded key the bucket is stored under, so the check and the
                // store agree at any comparer precision.
                if (!sortedDict.ContainsKey(roundedError))
                {
                    sortedDict[roundedError] = new List<Payload>(); // Initialize if the key doesn't exist
                }
                // Entries with the same rounded error stay in insertion order, so Pop returns them
                // first-in, first-out.
                sortedDict[roundedError].Add(instance); // Add the Payload to the list
            }

            // Method to pop the first Payload in comparer order
            public Payload Pop()
            {
                if (sortedDict.Count == 0)
                    return null; // Return null if the dictionary is empty

                // Get the first key based on the comparer
                var smallestKey = sortedDict.First().Key;
                // The first key is the smallest error, or the largest when descending.
                var list = sortedDict[smallestKey];

                // Get the first Payload from the list
                Payload smallestPayload = list[0];

                // Remove the first Payload instance from the list
                list.RemoveAt(0);

                // If the list is empty, remove the key from the dictionary
                if (list.Count == 0)
                {
                    // Dropping emptied lists means every stored list holds at least one entry, so
                    // list[0] always exists for a present key.
                    sortedDict.Remove(smallestKey);
                }

                return smallestPayload;
            }

            // Method to clear the dictionary
            public void Clear()
            {
                sortedDict.Clear();
            }

            // Number of distinct error keys in the dictionary
            public int Count
            {
                get { return sortedDict.Count; }
            }
        }
}
