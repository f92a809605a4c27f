// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Two instances naming the same Id are equal, so lists from different calls can be compared.
    /// </summary>
    internal class UpdateClassification : IUpdateClassification
    {
        public UpdateClassification(Guid id, string title)
        {
            Id = id;
            Title = title;
        }

        public Guid Id { get; private set; }

        public string Title { get; private set; }

        public override bool Equals(object obj)
        {
            IUpdateClassification other = obj as IUpdateClassification;
            return other != null && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
