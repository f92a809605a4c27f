/*
 * Merges the third-party scan into the update service search in a single pass. Each patch that is
 * not already known becomes an UpdateInfo appended to downloadableUpdates, and its patch and
 * product metadata are collected into two dictionaries. Those dictionaries go to the metadata
 * submission together with the service updates, which are not changed. Errors from the scan or
 * from the submission are logged and absorbed: a failed scan still submits the service metadata,
 * and a failed submission leaves the merged list in place.
 */
using System;
using System.Collections.Generic;
using WUApiLib;
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.PatchManagement.Objects;

namespace dradaria.agent.framework.WindowsUpdate
{
    public partial class WindowsUpdate
    {
        /// <summary>
        /// Adds the third-party patches the third-party scan reports to the update list, then
        /// submits the patch, product and classification metadata of the whole search (update
        /// service and third-party) so that approvals can be resolved against it.
        /// </summary>
        private void MergeThirdPartyPatches(ref SortedList<string, IUpdate> updates, ref List<UpdateInfo> downloadableUpdates)
        {
            // Keyed by patch GUID; it also records which patches have already been added, so it
            // drives the duplicate check below.
            var tpPatchMetadata = new Dictionary<string, PatchMetadata>();
            var tpProductMetadata = new Dictionary<string, ProductMetadata>();

            List<ThirdPartyPatch> patches;
            try
            {
                patches = ThirdPartyMngr.Instance.ScanPatches();
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("WU::MergeThirdPartyPatches => Third party scan failed. {0}", e);
                }
                // With an empty list the loop adds nothing, but the metadata submission still runs
                // for the service updates.
                patches = new List<ThirdPartyPatch>();
            }

            foreach (ThirdPartyPatch patch in patches)
            {
                // A patch GUID known to the update service or reported twice is kept once.
                if (updates.ContainsKey(patch.PatchGuid) || tpPatchMetadata.ContainsKey(patch.PatchGuid))
                {
                    continue;
                }

                PatchMetadata metadata = patch.GetPatchMetadata();
                tpPatchMetadata.Add(patch.PatchGuid, metadata);

                ProductMetadata product = patch.GetProductMetadata();
                // A product with an empty id is not submitted, although its patch is still added;
                // when several patches share a product id, the first patch's product metadata is
                // the one kept.
                if (!string.IsNullOrEmpty(product.Id) && !tpProductMetadata.ContainsKey(product.Id))
                {
                    tpProductMetadata.Add(product.Id, product);
                }

                // Third-party patches are tagged SearchSource.Wua, so FilterUpdateResult treats
                // them like service results. Status depends only on IsInstalled and is always
                // either Installed or NotInstalled.
                downloadableUpdates.Add(new UpdateInfo
                {
                    UpdateId = patch.PatchGuid,
                    Title = patch.Title,
                    Description = metadata.Description,
                    Products = new[] { metadata.Product },
                    ProductGuid = metadata.ProductGuid,
                    KbArticleIDs = new string[0],
                    MoreInfoUrLs = string.IsNullOrEmpty(metadata.InfoUrls) ? new string[0] : new[] { metadata.InfoUrls },
                    CategoryGuid = metadata.ClassificationGuid,
                    CategoryString = metadata.Classification,
                    ReleaseDate = patch.ReleaseDate,
                    SearchSource = SearchSource.Wua,
                    IsInstalled = metadata.IsInstalled,
                    Status = metadata.IsInstalled ? UpdateStatus.Installed : UpdateStatus.NotInstalled,
                    Date = metadata.InstalledDate
                });
            }

            // The count is the number of distinct patches added, not the raw size of the scan.
            _logger.TraceFormat("WU::MergeThirdPartyPatches => Found third party patches [{0}]", tpPatchMetadata.Count);

            try
            {
                // The sorted list is passed as it came in; third-party patches reach the
                // submission only through the two dictionaries.
                MetadataSubmission.Instance.SubmitMetadata(updates, tpPatchMetadata, tpProductMetadata);
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("WU::MergeThirdPartyPatches => Metadata submission failed. {0}", e);
                }
            }
        }
    }
}
