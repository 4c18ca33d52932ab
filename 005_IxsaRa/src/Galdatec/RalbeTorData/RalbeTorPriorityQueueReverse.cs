using System;

namespace Galdatec.RalbeTorData
{
    /// <summary>
    /// A binary priority queue that takes the biggest error value from the queue first
    /// </summary>
    public class RalbeTorPriorityQueueReverse
    {
        // SUMMARY - This priority queue uses parallel arrays and outputs data from the highest to the lowest error.

        /// <summary>
        /// The error values of the priority queue - stores the priority for each element
        /// </summary>
        public float[] error;
        
        /// <summary>
        /// The data for each element
        /// </summary>
        public int[] data;
        
        /// <summary>
        /// The number of elements in the queue
        /// </summary>
        public uint size = 0;

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="max_length">The largest amount that could be in the queue at one time</param>
        public RalbeTorPriorityQueueReverse(uint max_length){
            error = new float[max_length];
            data = new int[max_length];
            size = 0;
        }

        /// <summary>
        /// Clears the queue
        /// </summary>
        public void Clear(){ size = 0; }

        /// <summary>
        /// Adds a data point and its error value to the queue
        /// </summary>
        /// <param name="data">The data being added</param>
        /// <param name="error">The error value for that data</param>
        public void Push(int data, float error){
            // Add element at last node
            this.data[size] = data;
            // Push has no capacity check, so size must be below Capacity() beforehand; call Resize
            // to grow the arrays first.
            this.error[size] = error;

            //Bubble new element up
            BubbleUp(size);

            size++;
        }

        /// <summary>
        /// Gets the data with the highest error value and deletes it from the queue
        /// </summary>
        /// <returns>The data with the highest error</returns>
        public int Pop(){
            // Call only when size is above zero, since the empty case is not checked before size
            // is decremented.
            int topElement = data[0];

            // Decrease the size of the collection by 1
            size--;

            // check if more than 1 element exist
            if (size > 0){
                // take last element from collection and place it at the top
                data[0] = data[size];
                error[0] = error[size];

                // Restores the order after the last leaf is moved to the root.
                SinkDown(0);
            }

            return topElement;
        }

        /// <summary>
        /// Change the size of the queue
        /// </summary>
        /// <param name="length">The new max length of the queue</param>
        public void Resize(int length){
            // The arrays only ever grow, so stored items and size stay valid; a smaller length
            // does nothing.
            if (length > data.Length){
                Array.Resize(ref data, length);
                Array.Resize(ref error, length);
            }
        }

        /// <summary>
        /// Gets the max size of the queue
        /// </summary>
        /// <returns>The maximum size of the queue</returns>
        public int Capacity(){ return data.Length; }

        /// <summary>
        /// Moves the most recently added data to its correct index in the queue
        /// </summary>
        /// <param name="n">The index of the most recently added data</param>
        private void BubbleUp(uint n){
            // The moving item is held in locals and written into each slot it passes through.
            int da = data[n];
            float er = error[n];

            // check that n is not out of bounds (greater than 0)
            while (n > 0){
                // find parent of current node (n)
                uint parentIndex = ((n + 1) >> 1) - 1;
                // The parent of n is ((n + 1) >> 1) - 1, so n = 3 and n = 4 both give 1. The loop
                // stops only on a strictly larger parent, so an equal error still climbs above it.
                float parentValue = error[parentIndex];

                // check if element is at its correct position (correct position is guaranteed if current node has a lower
                // value than its parent)
                if (parentValue > er) break;

                // Swap the elements
                data[n] = data[parentIndex];
                error[n] = parentValue;
                data[parentIndex] = da;
                error[parentIndex] = er;

                // go up the tree: set new index value
                n = parentIndex;
            }
        }

        /// <summary>
        /// Moves the data in the top position to its correct place in the queue
        /// </summary>
        /// <param name="n">The index of the data to move down after the top-level data is popped off</param>
        private void SinkDown(uint n){
            int da = data[n];
            float er = error[n];

            // The children of n are 2n + 1 (left) and 2n + 2 (right), so n = 1 has children 3 and
            // 4.
            while (true){
                // right child index
                uint swap_i = ((n + 1) << 1);
                // left child index
                uint left_i = swap_i - 1;

                // hold index for swapping nodes
                int swap = -1;

                // A child equal to the element does not cause a swap, so sinking stops at ties.
                if (left_i < size && error[left_i] > er){
                    swap = (int)left_i;
                }

                // if element has a right child
                if (swap_i < size){
                    float sw_er = error[swap_i];
                    float lf_er = error[(int)left_i];

                    // A right child can only exist when a left child does, so reading lf_er is in
                    // range. Right replaces the choice only if it is strictly larger than the
                    // current winner, so ties favour the left child.
                    if (sw_er > (swap == -1 ? er : lf_er)){
                        swap = (int)swap_i;
                    }
                }

                // already correct spot - if there is no swap then the element is at its correct location
                if (swap == -1) break;

                // assign element to new index
                data[n] = data[swap];
                error[n] = error[swap];
                data[swap] = da;
                error[swap] = er;
                n = (uint)swap;
            }
        }
    }
}
