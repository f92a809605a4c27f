/*
 * Builds a small in-memory group and computer hierarchy for tests from the static Branches
 * strings. Each branch is a colon-separated chain in which every token is the child of the token
 * before it. Tokens starting with "G" are groups and those starting with "C" are computers, so
 * names such as "All Computers" are skipped. The tree and each TestGroup reparse Branches on every
 * call instead of storing links, and removal throws.
 */
using System;
using System.Collections.Generic;
namespace WSUSManager.TESTS
{
    class TestTree : PatchTree
    {
        public TestTree()
            : base(null)
        {
            // The root is G1, not the first token of any branch.
            m_Root = new TestGroup("G1", this);
        }
        /// <summary>
        /// Each group name gets a single TestGroup, even when it appears in several branches.
        /// </summary>
        protected override Dictionary<string, GroupNode> PopulateGroups()
        {
            Dictionary<string, GroupNode> groups = new Dictionary<string, GroupNode>();
            foreach (string branch in Branches)
            {
                foreach (string s in branch.Split(':'))
                {
                    if(s.StartsWith("G") && !groups.ContainsKey(s))
                        groups.Add(s, new TestGroup(s, this));
                }
            }
            return groups;
        }

        protected override Dictionary<string, ComputerNode> PopulateComputers()
        {
            Dictionary<string, ComputerNode> computers = new Dictionary<string, ComputerNode>();
            foreach (string branch in Branches)
            {
                foreach (string s in branch.Split(':'))
                {
                    if (s.StartsWith("C") && !computers.ContainsKey(s))
                        computers.Add(s, new TestComputer(s));
                }
            }
            return computers;
        }
        public static string[] Branches = new string[]
        {
            #region TestData
              "All Computers:Unassigned Computers:G1:G2:Group3:C1"
            , "G1:Computer34"
            , "Group3:C2"
            , "G2:G4:C1"
            , "G2:C6"
            , "G4:C4"
            , "G4:C6"
            , "G1:G5:Computer12"
            , "G1:Group9:Comp7"
            , "Group9:Comp2"
            , "G1:G7:C10"
            , "G1:G7:C2"
            #endregion
        };
    }

    /// <summary>
    /// Computer node whose two removal methods both throw.
    /// </summary>
    class TestComputer : ComputerNode
    {
        public TestComputer(string name)
            : base(name)
        {
        }

        public override void Remove()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void RemoveFromParent(GroupNode parent)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    class TestGroup : GroupNode
    {
        private TestTree _Tree;
        public TestGroup(string name, TestTree tree)
            : base(name)
        {
            _Tree = tree;
        }

        /// <summary>
        /// Scans every adjacent token pair and looks the child up through the tree; for G4 this
        /// yields C1, C4 and C6.
        /// </summary>
        public override IEnumerable<ComputerNode> GetChildComputers()
        {
            foreach (string branch in TestTree.Branches)
            {
                string[] tokens = branch.Split(':');
                for (int i = 0; i < tokens.Length - 1; i++)
                {
                    if (tokens[i] == m_Name && tokens[i + 1].StartsWith("C"))
                    {
                        yield return _Tree.GetComputer(tokens[i + 1]);
                    }
                }
            }
        }

        /// <summary>
        /// A child appearing in several branches is yielded once per appearance, so G1 yields G2,
        /// G5, Group9, then G7 twice.
        /// </summary>
        public override IEnumerable<GroupNode> GetChildGroups()
        {
            foreach (string branch in TestTree.Branches)
            {
                string[] tokens = branch.Split(':');
                for (int i = 0; i < tokens.Length - 1; i++)
                {
                    if (tokens[i] == m_Name && tokens[i + 1].StartsWith("G"))
                    {
                        yield return _Tree.GetGroup(tokens[i + 1]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the group named by the token before the first occurrence of this name at
        /// position one or later, scanning branches in order; for G2 that is G1, and a name found
        /// only at the start of chains gives null.
        /// </summary>
        public override GroupNode GetParent()
        {
            foreach (string branch in TestTree.Branches)
            {
                string[] tokens = branch.Split(':');
                for(int i=1;i<tokens.Length;i++)
                {
                    if(tokens[i] == m_Name)
                    {
                        return _Tree.GetGroup(tokens[i-1]);
                    }
                }
            }
            return null;
        }

        public override void Remove()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
