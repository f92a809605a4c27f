/*
 * Evaluates a space-separated postfix expression of numbers and the operators +, -, *, / and #,
 * where # yields the larger of two operands. Operands and intermediate results sit on a stack of
 * strings that each call clears first, so an instance can be reused, but calls on one instance
 * must not overlap. The result comes back through the ref argument, and the return value is a
 * status: 0 success, -1 division by zero, -2 empty input, -3 too few operands, -4 a bad operand or
 * leftover stack entries, -5 any other exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// RPN(Reverse Polish notation) calculation helper.
    /// It shouldn't be a fully functional and flexible RPN calculator, just a helper to calculate numbers based on CCP's format. 
    /// </summary>
    public class RPNCalculation
    {
        /// <summary>
        /// data structure
        /// </summary>
        private Stack<string> m_stackRPN;

        /// <summary>
        /// Constructor
        /// </summary>
        public RPNCalculation()
        {
            m_stackRPN = new Stack<string>();
        }

        /// <summary>
        /// Calculate the RPN.
        /// </summary>
        /// <param name="strRPN"></param>
        /// <param name="dValue"></param>
        /// <returns></returns>
        public int Calculate(string strRPN, ref double dValue)
        {
            char[] whiteSpace = { ' ' };
            // Set before any check so that every non-zero return leaves the caller's value at
            // -1.0, not at whatever it held before.
            dValue = -1.0;
            string[] arrRPNs;

            m_stackRPN.Clear();

            try
            {

                // Only spaces are trimmed and split on; tabs stay inside tokens and later fail to
                // parse.
                strRPN = strRPN.TrimStart(whiteSpace);
                strRPN = strRPN.TrimEnd(whiteSpace);
                if( strRPN == "" )
                {
                    return -2;
                }


                // Decompose
                arrRPNs = strRPN.Split(whiteSpace);

                if (arrRPNs.Length == 0)
                {
                    return -2;
                }

                for (int i = 0; i < arrRPNs.Length; i++)
                {
                    // base number
                    if (!arrRPNs[i].Equals("+")
                        && !arrRPNs[i].Equals("-")
                        && !arrRPNs[i].Equals("*")
                        && !arrRPNs[i].Equals("/")
                        && !arrRPNs[i].Equals("#"))
                    {
                        m_stackRPN.Push(arrRPNs[i]);
                    }
                    // operator
                    else
                    {
                        string strTemp1;
                        string strTemp2;
                        try
                        {
                            // The first pop is the right operand (pushed last) and the second the
                            // left, which matters for - and /.
                            strTemp1 = m_stackRPN.Pop();
                            strTemp2 = m_stackRPN.Pop();
                        }
                        catch (System.InvalidOperationException x)
                        {
                            return -3;
                        }
                        double dTemp1;
                        double dTemp2;
                        try
                        {
                            // The invariant culture makes "2.5" parse with a dot whatever the
                            // machine's culture is.
                            dTemp1 = double.Parse(strTemp1, CultureInfo.InvariantCulture);
                            dTemp2 = double.Parse(strTemp2, CultureInfo.InvariantCulture);
                        }
                        catch (System.FormatException x)
                        {
                            return -4;
                        }

                        double dResult = 0.0;
                        if (arrRPNs[i].Equals("+"))
                        {
                            dResult = dTemp1 + dTemp2;
                        }
                        else if (arrRPNs[i].Equals("-"))
                        {
                            // Left minus right: "10 4 -" gives 10 - 4 = 6.
                            dResult = dTemp2 - dTemp1;
                        }
                        else if (arrRPNs[i].Equals("*"))
                        {
                            dResult = dTemp1 * dTemp2;
                        }
                        else if (arrRPNs[i].Equals("/"))
                        {
                            // Only the divisor is checked; "10 0 /" returns -1 before anything is
                            // pushed.
                            if (dTemp1 == 0.0)
                            {
                                return -1;
                            }
                            else
                            {
                                // "10 4 /" gives 10 / 4 = 2.5.
                                dResult = dTemp2 / dTemp1;
                            }
                        }
                        else
                        {
                            // Reached only for "#": "3 7 #" gives 7.
                            dResult = Math.Max(dTemp1, dTemp2);
                        }
                        // The result is stored back as text and reparsed later. It uses the
                        // invariant culture in both directions, so the round trip is consistent.
                        m_stackRPN.Push(System.Convert.ToString(dResult, CultureInfo.InvariantCulture));
                    }
                }

                // Exactly one value must remain; "1 2" leaves two entries and returns -4.
                if (m_stackRPN.Count != 1)
                {
                    return -4;
                }
                dValue = double.Parse(m_stackRPN.Pop(), CultureInfo.InvariantCulture);
            }
            catch (Exception x)
            {
                // Catches what the inner handlers do not, such as a null input, which throws in
                // TrimStart.
                return -5;
            }

            return 0;
        }
    }
}
