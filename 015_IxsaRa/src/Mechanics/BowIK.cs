using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace Mechanics
{
    class BowIK
    {
        public bool ComputeAngle(float targetLength, float epsilon, int maxIterations)
        {
            if (links.Count == 0)
                return false;

            if(targetLength > maxLength)
            {
#if UNITY_EDITOR
                if(print)
                    Debug.Log("max length : " + maxLength);
#endif
                return false;
            }

            float lGradient;

            int i = 0;

            float lTolerance = float.MaxValue;

            while (lTolerance > epsilon && i++ < maxIterations)
            {

                lGradient = (targetLength - getTotalLength());

                if (lGradient == 0)
                    break;

                //apply increment: 

                applyGradient(-lGradient * Mathf.Rad2Deg);


                lTolerance = Math.Abs(getTotalLength() - targetLength);
                
            }
#if UNITY_EDITOR
            if (print)
                Debug.Log("itCounter = " + i + "epsilon: " +lTolerance);
#endif
            return Math.Abs(getTotalLength() - targetLength) <= epsilon;
        }

        public void AddLink(float pLength, float pMinAngle, float pMaxAngle)
        {
            if (pMinAngle > pMaxAngle)
            {
                float temp = pMinAngle;
                pMinAngle = pMaxAngle;
                pMaxAngle = temp;
            }

            links.Add(new Link(pLength, pMinAngle, pMaxAngle));
            maxLength += pLength;
        }

        public float GetAngleBetweenLinks()
        {
            if (links.Count < 2)
                Debug.LogError("Less than two links are set, can't compute angle");

            return links[1].angle;
        }

        public float GetFirstAngle()
        {
            if (links.Count < 1)
                Debug.LogError("Less than one links are set, can't compute angle");

            return links[0].angle;
        }

        private void applyGradient(float pGradient)
        {
            float lGradientPerLink = pGradient / links.Count;
            for (int i = 0; i < links.Count; i++)
            {
                links[i].SetAngle(links[i].angle + lGradientPerLink);
            }
        }

        private float getTotalLength()
        {
            float lSum = 0;
            for (int i = 0; i < links.Count; i++)
            {
                lSum += links[i].getRelativeLength();
            }

            return lSum;
        }

#if UNITY_EDITOR
        private bool print = false;
        public void SetPrint(bool on)
        {
            print = on;
        }
#endif

        class Link
        {
            public float angle;
            private float minAngle;
            private float maxAngle;
            private float length;

            public Link(float pLength, float pMinAngle, float pMaxAngle)
            {
                length = pLength;
                minAngle = pMinAngle;
                maxAngle = pMaxAngle;
                angle = Mathf.Clamp(0, pMinAngle, pMaxAngle);
            }
            public Link(float pLength, float pAngle)
            {
                length = pLength;
                angle = pAngle;
                minAngle = Mathf.NegativeInfinity;
                maxAngle = Mathf.Infinity;
            }
            public void SetAngle(float pAngle)
            {
                angle = Mathf.Clamp(pAngle, minAngle, maxAngle);
            }

            public float getRelativeLength()
            {
                return length * Mathf.Cos(angle * Mathf.Deg2Rad);
            }
        }

        List<Link> links = new List<Link>();

        float maxLength = 0;
    }
}
