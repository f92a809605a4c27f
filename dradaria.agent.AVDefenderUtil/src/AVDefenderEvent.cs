/*
 * Holds an event record of four string values and provides a reflection-based deep equality check.
 * AreObjectsEqual walks the public readable instance properties of the first object's type and
 * skips names found in the ignore list. It compares each pair of values in one of three ways,
 * chosen by CanDirectlyCompare and the property type: AreValuesEqual for comparable and value
 * types, index-by-index matching for collections, and recursion for other class types. The same
 * ignore list is passed into every recursive call, so a listed name is skipped at every depth.
 */
using System;
using System.Reflection;
using log4net;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace dradaria.agent.AVDefenderUtil
{
    /// <summary>
    /// Plain container whose four values are all kept as strings; nothing here parses or checks
    /// them, TimeInTicks included.
    /// </summary>
    [Serializable]
    public class AVDefenderEvent
    {
        private String m_timeInTicks;
        private String m_eventType;
        private String m_eventMessage;
        private String m_name;

        public String Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        public String EventMessage
        {
            get
            {
                return m_eventMessage;
            }
            set
            {
                m_eventMessage = value;
            }
        }

        public String EventType
        {
            get
            {
                return m_eventType;
            }
            set
            {
                m_eventType = value;
            }
        }

        public String TimeInTicks
        {
            get
            {
                return m_timeInTicks;
            }
            set
            {
                m_timeInTicks = value;
            }
        }
    }

    public class ObjecCompareUtil
    {
        /// <summary>
        /// Returns true only when every compared property matches. If either argument is null it
        /// falls back to object.Equals, so two nulls are equal and one null is not. A mismatch
        /// clears the result flag, but the loop still visits the remaining properties. Any
        /// exception raised during the walk is caught and returned as false, including the one
        /// thrown when reading a property from an objectB that is not of objectA's type.
        /// </summary>
        public static bool AreObjectsEqual(object objectA, object objectB, ArrayList ignoreList, log4net.ILog logger)
        {
            try
            {
                if (objectA != null && objectB != null)
                {
                    Type type = objectA.GetType();
                    bool bIsAcceptable = true;
                    // Properties come from objectA's runtime type only, so members that exist only
                    // on objectB are never looked at.
                    IEnumerable<PropertyInfo> enumerableprops = (from prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance) where prop.CanRead && (!ignoreList.Contains(prop.Name)) select prop);
                    foreach (PropertyInfo pi in enumerableprops)   
                    {
                        if (pi.CanRead && !ignoreList.Contains(pi.Name)) 
                        {
                            object selfValue = pi.GetValue(objectA, null);
                            object toValue = pi.GetValue(objectB, null);

                            // Strings are matched here because they implement IComparable, so they
                            // never reach the collection branch even though they are enumerable.
                            if (CanDirectlyCompare(pi.PropertyType))
                            {
                                if (!AreValuesEqual(selfValue, toValue))
                                    bIsAcceptable = false;
                                continue;
                            }

                            if (typeof(System.Collections.IEnumerable).IsAssignableFrom(pi.PropertyType))
                            {
                                // null check
                                if (selfValue == null && toValue != null || selfValue != null && toValue == null)
                                {
                                    bIsAcceptable = false;
                                    continue;
                                }

                                // If both null, consider them equal.
                                // Otherwise, compare their elements
                                if (selfValue != null && toValue != null)
                                {
                                    IEnumerable<object> mine = (IEnumerable<object>)selfValue;
                                    IEnumerable<object> theirs = (IEnumerable<object>)toValue;

                                    // Both collections are counted and indexed as IList<object>;
                                    // if that cast fails, the exception ends in the catch and the
                                    // call returns false.
                                    int myCount = ((IList<object>)mine).Count;
                                    int theirCount = ((IList<object>)theirs).Count;

                                    // If collections do not have the same number of elements,
                                    // consider them not equal and exit early
                                    if (myCount != theirCount)
                                    {
                                        bIsAcceptable = false;
                                        continue;
                                    }

                                    // Elements are compared by position, so [a, b] and [b, a] are
                                    // reported unequal even when a and b match.
                                    for (int i = 0; i < myCount; i++)
                                    {
                                        object myElement = ((IList<object>)mine)[i];
                                        object theirElement = ((IList<object>)theirs)[i];
                                        // A pair in which both elements are null is skipped and
                                        // treated as equal.
                                        if (myElement != null || theirElement != null)
                                        {
                                            Type elementType = myElement.GetType();

                                            if (CanDirectlyCompare(elementType))
                                            {
                                                if (!AreValuesEqual(myElement, theirElement))
                                                    bIsAcceptable = false;
                                            }
                                            else
                                            {
                                                // Elements that are not directly comparable are
                                                // compared recursively with the same ignore list.
                                                if (!AreObjectsEqual(myElement, theirElement, ignoreList, logger))
                                                    bIsAcceptable = false;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Non-collection reference types are compared property by property
                                // through recursion, not by reference.
                                if (pi.PropertyType.IsClass)
                                {
                                    if (!AreObjectsEqual(pi.GetValue(objectA, null),
                                    pi.GetValue(objectB, null), ignoreList, logger))
                                        bIsAcceptable = false;
                                }
                                else
                                {
                                    // A property type that is not comparable, not a value type,
                                    // not enumerable and not a class, such as an interface type,
                                    // marks the objects unequal whatever the values.
                                    bIsAcceptable = false;
                                    continue;
                                }
                            }
                        }
                    }

                    return bIsAcceptable;
                }
                else
                {
                    // Reached only when at least one argument is null: two nulls give true, one
                    // null gives false.
                    return object.Equals(objectA, objectB);
                }
            }
            catch (Exception ex)
            {
                String sMessage = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// IsValueType admits every struct, so structs without IComparable also go to
        /// AreValuesEqual and are judged there by object.Equals.
        /// </summary>
        private static bool CanDirectlyCompare(Type type)
        {
            return typeof(IComparable).IsAssignableFrom(type) || type.IsPrimitive || type.IsValueType;
        }

        /// <summary>
        /// Both tests must pass. When valueA is comparable, CompareTo must return zero, and
        /// object.Equals must also agree. For example, 5 and 5 pass both, while 5 and 6 fail at
        /// CompareTo. Two nulls pass every check and return true.
        /// </summary>
        private static bool AreValuesEqual(object valueA, object valueB)
        {
            IComparable selfValueComparer = valueA as IComparable;

            if (valueA == null && valueB != null || valueA != null && valueB == null)
                return false; //if one is null, but not both, return false
            if (selfValueComparer != null && selfValueComparer.CompareTo(valueB) != 0)
                return false; // if compare returns, they're not equal
            if (!object.Equals(valueA, valueB))
            {
                return false;
            }
            return true;
        }
    }
}
