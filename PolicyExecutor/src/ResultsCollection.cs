using System;
using System.Activities;
using System.Activities.Validation;

namespace PolicyExecutor
{
    /// <summary>
    /// Holds ResultObject items. Its own cursor (Position, MoveNext, Current, Reset) is separate
    /// from the enumerators it hands out, so a foreach never moves it.
    /// </summary>
    internal class ResultsCollection : System.Collections.IEnumerable
    {// Declare list variable and its size
        System.Collections.Generic.List<ResultObject> results = new System.Collections.Generic.List<ResultObject>();

        /// <summary>
        /// -1 means before the first item. Current indexes the list directly, so it throws
        /// ArgumentOutOfRangeException until MoveNext has returned true, and always throws on an
        /// empty list.
        /// </summary>
        int Position = -1; // Cursor

        public void Add(ResultObject ro)
        // it is to "Add" details to the collection
        {
            results.Add(ro);
        }

        public void Remove(ResultObject ro)
        // it is to delete list iteams from the collection
        {
            results.Remove(ro);
        }

        public bool MoveNext()
        {// Advance the cursor while it has not reached the last element
            // The cursor stops on the last item instead of moving past it. With 3 items Position
            // stays at 2, and further calls return false while Current keeps returning the last
            // item.
            if (Position < results.Count - 1)
            {
                Position++; // to move the cursor in order to traverse Enumerator
                return true;
            }
            else
            {
                return false;
            }
        }


        public void Reset()
        {
            Position = -1;
        }

        public ResultObject Current
        {
            get // read only type object 
            {
                return results[Position];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public ResultsEnum GetEnumerator() // to implement IEnumerator Interface
        {
            // Each enumerator gets the same list, not a copy. Add or Remove during a foreach
            // changes what it sees.
            return new ResultsEnum(results);
        }
    }

    /// <summary>
    /// Enumerator over a shared list. Current throws InvalidOperationException before the first
    /// MoveNext and after the end.
    /// </summary>
    public class ResultsEnum : System.Collections.IEnumerator
    {
        private System.Collections.Generic.List<ResultObject> results = new System.Collections.Generic.List<ResultObject>();

        // Initialise the pointer variable to the top of the List
        int position = -1;

        public ResultsEnum(System.Collections.Generic.List<ResultObject> list)
        {
            results = list;
        }

        /// <summary>
        /// Position keeps increasing past the end. With 2 items the calls return true, true, false,
        /// false, and Current fails after the second.
        /// </summary>
        public bool MoveNext()
        {
            // Move the position variable to to position of the next
            // available element in the list
            position++;
            //Check weather the list is completed or not
            return (position < results.Count);
        }

        public void Reset()
        {
            position = -1;
        }
        object System.Collections.IEnumerator.Current
        {

            get
            {
                // the non-generic interface property returns the typed Current
                return Current;
            }
        }

        public ResultObject Current
        {

            //Return current element from the list based on the position variable's value
            get
            {
                try
                {

                    //Return the current element from the list
                    return results[position];

                }
                catch (ArgumentOutOfRangeException)
                {
                    // If the position points to an invalid element in the list
                    // then the current property will throw this exception.
                    throw new InvalidOperationException();
                }
            }
        }
    }
}
