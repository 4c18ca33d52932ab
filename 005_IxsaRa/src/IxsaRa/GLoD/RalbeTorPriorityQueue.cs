/*
 * Fixed-capacity binary heaps stored in parallel arrays: a max-heap of ints keyed by error, a
 * max-heap of node/object payloads keyed by error, and a min-heap of payloads keyed by distance.
 * All three use the same index layout, where slot n has children 2n+1 and 2n+2. Push writes at
 * slot size and bubbles the item up; pop moves the last item to the root and sinks it down.
 */
using UnityEngine;

namespace IxsaRa.GLoD
{
    public class RalbeTorPriorityQueue
    {
        /// <summary>
        /// error is public: while size &gt; 0, error[0] is the largest key, and slots at or beyond
        /// size hold stale values.
        /// </summary>
        public float[] error;
        int[] data;
        public uint size;

        /// <summary>
        /// Capacity is fixed at construction; nothing grows the arrays.
        /// </summary>
        public RalbeTorPriorityQueue(uint max_length)
        {
            this.error = new float[max_length];
            this.data = new int[max_length];
            this.size = 0;
        }

        public void Clear()
        {
            // Only size is reset; old entries remain in the arrays until later pushes overwrite
            // them.
            this.size = 0;
        }

        public void push(int data, float error)
        {
            // Requires size < max_length. size is incremented only after bubbleUp, which treats
            // slot size as the newest element.
            this.data[this.size] = data;
            this.error[this.size] = error;
            bubbleUp(this.size);
            this.size++;
        }

        public int pop()
        {
            // Requires size > 0. The root is read before size is decremented, and when items
            // remain the last one fills the root and sinks.
            int result = this.data[0];
            this.size--;
            if (this.size > 0)
            {
                this.data[0] = this.data[this.size];
                this.error[0] = this.error[this.size];
                sinkDown(0);
            }
            return result;
        }

        void bubbleUp(uint n)
        {
            int tmp_data = this.data[n];
            float tmp_error = this.error[n];
            while (n > 0)
            {
                // The parent of slot n is ((n+1)>>1)-1; for example, both n = 3 and n = 4 give
                // parent 1.
                uint parent = ((n + 1) >> 1) - 1;
                float parent_error = this.error[parent];

                // Only a strictly larger parent stops the climb, so an equal key rises above
                // existing items. Example: with errors [5, 3], pushing 5 at slot 2 swaps it to the
                // root.
                if (parent_error > tmp_error)
                    break;
                // otherwise swap parent and child and continue
                this.data[n] = this.data[parent];
                this.error[n] = parent_error;
                this.data[parent] = tmp_data;
                this.error[parent] = tmp_error;
                n = parent;

            }
        }

        void sinkDown(uint n)
        {
            int tmp_data = this.data[n];
            float tmp_error = this.error[n];
            while (true)
            {
                // Example: slot 1 has child_2 = 4 and child_1 = 3.
                uint child_2 = (n + 1) * 2;
                uint child_1 = child_2 - 1;
                int swap_with = -1;

                if ((child_1 < this.size) && (this.error[child_1] > tmp_error))
                {
                    swap_with = (int)child_1;
                }

                if (child_2 < this.size)
                {
                    float child_2_error = this.error[child_2];
                    float child_1_error = this.error[child_1];
                    // When child_1 did not qualify, child_2 must beat the moving item; when it
                    // did, child_2 must beat child_1. So the larger child wins and child_1 wins
                    // ties. Example: moving 2 over children 7 and 9 swaps with the 9.
                    if (child_2_error > (swap_with == -1 ? tmp_error : child_1_error))
                    {
                        swap_with = (int)child_2;
                    }
                }

                // no swap necessary
                if (swap_with == -1)
                {
                    break;
                }
                // swap child and parent and continue
                this.data[n] = this.data[swap_with];
                this.error[n] = this.error[swap_with];
                this.data[swap_with] = tmp_data;
                this.error[swap_with] = tmp_error;
                n = (uint)swap_with;
            }

        }
    }

    /// <summary>
    /// Same max-heap as RalbeTorPriorityQueue but storing node/object payload references; top does not
    /// check for an empty queue.
    /// </summary>
    public class RalbeTorPriorityQueueMulti
    {
        /// <summary>
        /// Pairs a node id with the id of the object that owns it.
        /// </summary>
        public class PayLoad
        {
            public int nodeId;
            public int objectId;

            public PayLoad(int nId, int oId)
            {
                nodeId = nId;
                objectId = oId;
            }
        }

        public float[] error;
        PayLoad[] data;
        public uint size;

        public RalbeTorPriorityQueueMulti(uint max_length)
        {
            this.error = new float[max_length];
            this.data = new PayLoad[max_length];
            this.size = 0;
        }

        public void Clear()
        {
            this.size = 0;
        }

        public void push(PayLoad d, float error)
        {
            // Requires size < max_length; the payload reference itself is stored in the heap.
            this.data[this.size] = d;
            this.error[this.size] = error;
            bubbleUp(this.size);
            this.size++;
        }

        public PayLoad pop()
        {
            PayLoad result = this.data[0];
            // Requires size > 0; the same removal as RalbeTorPriorityQueue.pop, keyed by error.
            this.size--;
            if (this.size > 0)
            {
                this.data[0] = this.data[this.size];
                this.error[0] = this.error[this.size];
                sinkDown(0);
            }
            return result;
        }

        public PayLoad top()
        {
            return this.data[0];
        }

        void bubbleUp(uint n)
        {
            PayLoad tmp_data = this.data[n];
            float tmp_error = this.error[n];
            while (n > 0)
            {
                uint parent = ((n + 1) >> 1) - 1;
                float parent_error = this.error[parent];

                // Equal keys rise above existing entries here too, because only a strictly larger
                // parent stops the climb.
                if (parent_error > tmp_error)
                    break;
                // otherwise swap parent and child and continue
                this.data[n] = this.data[parent];
                this.error[n] = parent_error;
                this.data[parent] = tmp_data;
                this.error[parent] = tmp_error;
                n = parent;

            }
        }

        void sinkDown(uint n)
        {
            PayLoad tmp_data = this.data[n];
            float tmp_error = this.error[n];
            while (true)
            {
                uint child_2 = (n + 1) * 2;
                uint child_1 = child_2 - 1;
                int swap_with = -1;

                if ((child_1 < this.size) && (this.error[child_1] > tmp_error))
                {
                    swap_with = (int)child_1;
                }

                if (child_2 < this.size)
                {
                    float child_2_error = this.error[child_2];
                    float child_1_error = this.error[child_1];
                    // The larger qualifying child is chosen, and child_1 wins ties.
                    if (child_2_error > (swap_with == -1 ? tmp_error : child_1_error))
                    {
                        swap_with = (int)child_2;
                    }
                }

                // no swap necessary
                if (swap_with == -1)
                {
                    break;
                }
                // swap child and parent and continue
                this.data[n] = this.data[swap_with];
                this.error[n] = this.error[swap_with];
                this.data[swap_with] = tmp_data;
                this.error[swap_with] = tmp_error;
                n = (uint)swap_with;
            }
        }
    }

    /// <summary>
    /// Min-heap counterpart of RalbeTorPriorityQueueMulti with the same payload and layout; the
    /// smallest dist sits at the root.
    /// </summary>
    public class RalbeTorPriorityQueueMultiDist
    {
        public class PayLoad
        {
            public int nodeId;
            public int objectId;

            public PayLoad(int nId, int oId)
            {
                nodeId = nId;
                objectId = oId;
            }
        }

        /// <summary>
        /// While size &gt; 0, dist[0] is the smallest key; slots at or beyond size are stale.
        /// </summary>
        public float[] dist;
        PayLoad[] data;
        public uint size;

        public RalbeTorPriorityQueueMultiDist(uint max_length)
        {
            this.dist = new float[max_length];
            this.data = new PayLoad[max_length];
            this.size = 0;
        }
        public void Clear()
        {
            this.size = 0;
        }

        public void push(PayLoad d, float dist)
        {
            // Requires size < max_length; the item is written at slot size before it bubbles up.
            this.data[this.size] = d;
            this.dist[this.size] = dist;
            bubbleUp(this.size);
            this.size++;
        }
        public PayLoad top()
        {
            // Returns slot 0 without checking size, so it is meaningful only while the heap is not
            // empty.
            return this.data[0];
        }

        public PayLoad pop()
        {
            PayLoad result = this.data[0];
            // Requires size > 0; the last item replaces the root and sinks toward larger
            // distances.
            this.size--;
            if (this.size > 0)
            {
                this.data[0] = this.data[this.size];
                this.dist[0] = this.dist[this.size];
                sinkDown(0);
            }
            return result;
        }

        void bubbleUp(uint n)
        {
            PayLoad tmp_data = this.data[n];
            float tmp_dist = this.dist[n];
            while (n > 0)
            {
                uint parent = ((n + 1) >> 1) - 1;
                float parent_dist = this.dist[parent];

                // Only a strictly smaller parent stops the climb, so an equal dist rises above
                // existing entries; for example, pushing 2 under a parent of 2 swaps it upward.
                if (parent_dist < tmp_dist)
                    break;
                // otherwise swap parent and child and continue
                this.data[n] = this.data[parent];
                this.dist[n] = parent_dist;
                this.data[parent] = tmp_data;
                this.dist[parent] = tmp_dist;
                n = parent;

            }
        }

        void sinkDown(uint n)
        {
            PayLoad tmp_data = this.data[n];
            float tmp_dist = this.dist[n];
            while (true)
            {
                uint child_2 = (n + 1) * 2;
                uint child_1 = child_2 - 1;
                int swap_with = -1;

                if ((child_1 < this.size) && (this.dist[child_1] < tmp_dist))
                {
                    swap_with = (int)child_1;
                }

                if (child_2 < this.size)
                {
                    float child_2_error = this.dist[child_2];
                    float child_1_error = this.dist[child_1];
                    // Mirror of the max-heap rule: the smaller child that is below the moving item
                    // is chosen, and child_1 wins ties. Example: moving 8 over children 3 and 1
                    // swaps with the 1.
                    if (child_2_error < (swap_with == -1 ? tmp_dist : child_1_error))
                    {
                        swap_with = (int)child_2;
                    }
                }

                // no swap necessary
                if (swap_with == -1)
                {
                    break;
                }
                // swap child and parent and continue
                this.data[n] = this.data[swap_with];
                this.dist[n] = this.dist[swap_with];
                this.data[swap_with] = tmp_data;
                this.dist[swap_with] = tmp_dist;
                n = (uint)swap_with;
            }

        }


    }
}
