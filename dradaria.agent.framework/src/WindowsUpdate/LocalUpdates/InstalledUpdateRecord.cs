/*
 * Holds one installed update's fields and checks whether its Kb reads as KB or SP followed by a
 * number Convert.ToInt32 accepts. AutoCorrectKb repairs a malformed Kb by searching first the Kb
 * text and then Name for a KB number or an SP token. It keeps the first candidate that passes
 * IsValidKb and restores the original value if none does.
 */
using System;

namespace dradaria.agent.framework.WindowsUpdate.LocalUpdates
{
    public class InstalledUpdateRecord
    {
        private string _kb;
        private string _name;
        private string _installedDate;
        private string _releaseType;
        /// <summary>
        /// CurrentState and Visibility start at -1 and keep that value until a caller sets them.
        /// </summary>
        private int _currentState = -1;
        private int _visibility = -1;
        private string _url;
        private string _origin;

        public string Kb { get { return _kb; } set { _kb = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public string InstalledDate { get { return _installedDate; } set { _installedDate = value; } }
        public string ReleaseType { get { return _releaseType; } set { _releaseType = value; } }
        public int CurrentState { get { return _currentState; } set { _currentState = value; } }
        public int Visibility { get { return _visibility; } set { _visibility = value; } }
        public string Url { get { return _url; } set { _url = value; } }
        public string Origin { get { return _origin; } set { _origin = value; } }
        public bool IsValidName()
        {
            return (Name != null);
        }

        /// <summary>
        /// Requires at least two characters, a KB or SP prefix in any case, and a remainder that
        /// Convert.ToInt32 accepts. For example, KB4012212 and sp2 pass, while KB alone or KB401a
        /// fail because the remainder does not parse.
        /// </summary>
        public bool IsValidKb()
        {
            if (Kb == null)
                return false;

            if (Kb.Length < 2)
                return false;

            var prefix = Kb.Substring(0, 2);
            if ((string.Equals(prefix, "KB", StringComparison.OrdinalIgnoreCase) == false)
                && (string.Equals(prefix, "SP", StringComparison.OrdinalIgnoreCase) == false))
                    return false;

            var digits = Kb.Substring(2);
            try
            {
                Convert.ToInt32(digits);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each candidate attempt writes Kb directly, so Kb ends as the first valid candidate or,
        /// when all fail, the saved original.
        /// </summary>
        public void AutoCorrectKb()
        {
            if (IsValidKb() == true)
                return;

            var save = Kb;
            var result = CorrectKb(save);
            if (result == false)
                result = CorrectKb(Name);
            if (result == false)  //put what we started with
                Kb = save;
        }

        private bool CorrectKb(string str)
        {
            var result = CorrectKbForKb(str);
            if (result == true)
                return result;
            return CorrectKbForSp(str);
        }

        private bool CorrectKbForKb(string str)
        {
            if (str == null)
                return false;

            // Starts at the first KB in any case. Nine characters fit KB plus 7 digits and eight
            // fit KB plus 6. Example: a Name of Update (KB4012212) gives temp KB4012212), whose
            // first 9 characters, KB4012212, pass.
            var kbPos = str.IndexOf("KB", StringComparison.OrdinalIgnoreCase);
            if (kbPos == -1)
                return false;

            var temp = str.Substring(kbPos);
            if (temp.Length >= 9)
            {
                Kb = temp.Substring(0, 9);
                if (IsValidKb())
                    return true;
            }
            if (temp.Length >= 8)
            {
                Kb = temp.Substring(0, 8);
                if (IsValidKb())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reports success only when the result is a valid Kb; it drops the final character, so "SP2)"
        /// gives "SP2".
        /// </summary>
        private bool CorrectKbForSp(string str)
        {
            if (str == null)
                return false;

            // Only the first SP occurrence, in any case, is tried.
            var spPos = str.IndexOf("SP", StringComparison.OrdinalIgnoreCase);
            if (spPos == -1)
                return false;

            var temp = str.Substring(spPos);
            Kb = temp.Substring(0, temp.Length - 1);
            return IsValidKb();

        }
    }
}
