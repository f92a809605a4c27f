// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;
using System.Collections.Specialized;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// This stub declares only a subset of the real IUpdate, which also has members such as
    /// IsApproved and IsDeclined.
    /// </summary>
    public interface IUpdate
    {
        UpdateRevisionId Id { get; }

        string Title { get; }

        string Description { get; }

        MsrcSeverity MsrcSeverity { get; }

        DateTime CreationDate { get; }

        string UpdateClassificationTitle { get; }

        StringCollection AdditionalInformationUrls { get; }

        StringCollection KnowledgebaseArticles { get; }

        StringCollection ProductTitles { get; }

        UninstallationBehavior UninstallationBehavior { get; }

        InstallationBehavior InstallationBehavior { get; }

        bool IsSuperseded { get; }

        bool HasLicenseAgreement { get; }

        bool RequiresLicenseAgreementAcceptance { get; }

        LicenseAgreement GetLicenseAgreement();

        void AcceptLicenseAgreement();

        StringCollection GetSupportedUpdateLanguages();

        UpdateCollection GetRelatedUpdates(UpdateRelationship relationship);

        void Approve(UpdateApprovalAction action, IComputerTargetGroup targetGroup);

        void Approve(UpdateApprovalAction action, IComputerTargetGroup targetGroup, DateTime deadline);

        void Decline();
    }
}
