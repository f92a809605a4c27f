// Stand-in for the WF4 runtime: one scope of locations (variables, delegate arguments, root
// arguments), looked up by reference or by name through the enclosing scopes.
using System.Collections.Generic;

namespace System.Activities
{
    internal sealed class LocationEnvironment
    {
        private readonly LocationEnvironment parent;
        private readonly Dictionary<object, Location> byReference = new Dictionary<object, Location>();
        private readonly List<KeyValuePair<string, Location>> byName = new List<KeyValuePair<string, Location>>();

        public LocationEnvironment(LocationEnvironment parent)
        {
            this.parent = parent;
        }

        public void Declare(object reference, string name, Location location)
        {
            byReference[reference] = location;
            if (!string.IsNullOrEmpty(name))
            {
                byName.Add(new KeyValuePair<string, Location>(name, location));
            }
        }

        public Location Find(object reference)
        {
            for (LocationEnvironment scope = this; scope != null; scope = scope.parent)
            {
                Location location;
                if (scope.byReference.TryGetValue(reference, out location))
                {
                    return location;
                }
            }
            return null;
        }

        /// <summary>
        /// Names are matched without regard to case, as in Visual Basic; the nearest scope wins.
        /// </summary>
        public Location FindByName(string name)
        {
            for (LocationEnvironment scope = this; scope != null; scope = scope.parent)
            {
                for (int i = scope.byName.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(scope.byName[i].Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return scope.byName[i].Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Every visible name once, nearest scope first.
        /// </summary>
        public List<KeyValuePair<string, Location>> VisibleNames()
        {
            List<KeyValuePair<string, Location>> names = new List<KeyValuePair<string, Location>>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (LocationEnvironment scope = this; scope != null; scope = scope.parent)
            {
                for (int i = scope.byName.Count - 1; i >= 0; i--)
                {
                    if (seen.Add(scope.byName[i].Key))
                    {
                        names.Add(scope.byName[i]);
                    }
                }
            }
            return names;
        }
    }
}
