/*
 * Gathers patch, product and classification metadata from Windows Update results and from
 * caller-supplied third-party dictionaries. Each kind is compared with a copy cached as XML in the
 * patch management folder. Only new or changed records are sent to the server, and the cache file
 * is then rewritten with the full current set. SubmitMetadata builds the Microsoft dictionaries
 * and calls the three Delta methods in a fixed order. Each Delta method reads its Serialize*
 * cache, finds the differences, hands them to a Submit method that flattens them into key/value
 * rows for ServerProxy, and writes the cache only if that call succeeded or there was nothing to
 * send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using WUApiLib;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Stateless apart from its logger. Each call works only from its arguments and the XML cache
    /// files, so repeated calls compare against whatever the previous successful run wrote.
    /// </summary>
    public class MetadataSubmission
    {
        private readonly AgentLog _logger = AgentLog.GetLogger(AgentLog.LoggerType.WindowsUpdate);

        /// <summary>
        /// Created when the type is first used and handed out through Instance.
        /// </summary>
        private static readonly MetadataSubmission Object = new MetadataSubmission();

        public static MetadataSubmission Instance
        {
            get { return Object; }
        }

        /// <summary>
        /// Builds Microsoft patch, product and classification dictionaries from msPatches, then
        /// diffs and submits each kind. The tp dictionaries are read but not modified here. The
        /// locally built msPatchMetadata is extended with the third-party patches inside
        /// DeltaPatchMetadata, so it must not be reused afterwards.
        /// </summary>
        public void SubmitMetadata(SortedList<string, IUpdate> msPatches, Dictionary<string, PatchMetadata> tpPatchMetadata, Dictionary<string, ProductMetadata> tpProductMetadata)
        {
            #region Extract the Microsoft Patches metadata
            // Keyed by the Windows Update UpdateID. The diff later matches on PatchMetadata.Guid,
            // not on this key.
            Dictionary<string /*patch-guid*/, PatchMetadata> msPatchMetadata = new Dictionary<string, PatchMetadata>();
            Dictionary<string /*product-guid*/, ProductMetadata> msProductMetadata = new Dictionary<string, ProductMetadata>();
            Dictionary<string /*class-guid*/, ClassificationMetadata> msClassificationMetadata = new Dictionary<string, ClassificationMetadata>();
            // The third-party side always has exactly one classification, seeded below, so it is
            // considered for submission on every run alongside the Microsoft ones.
            Dictionary<string /*class-guid*/, ClassificationMetadata> tpClassificationMetadata = new Dictionary<string, ClassificationMetadata>();

            tpClassificationMetadata.Add(Mngr.ThirdPartyClassificationUuid, new ClassificationMetadata(Mngr.ThirdPartyClassificationUuid, Mngr.ThirdParty));

            // Only the values are used; the SortedList keys play no part here.
            foreach (IUpdate uPatch in msPatches.Values)
            {
                try
                {
                    // The PatchMetadata constructor reads the COM update and may throw. The catch
                    // below then skips the whole update, including its product categories.
                    PatchMetadata patch = new PatchMetadata(uPatch);
                    // A classification is recorded only when both its guid and its name are
                    // non-empty. The first patch seen with a given guid supplies the stored name.
                    if (!String.IsNullOrEmpty(patch.ClassificationGuid) && !String.IsNullOrEmpty(patch.Classification) &&
                        !msClassificationMetadata.ContainsKey(patch.ClassificationGuid))
                    {
                        msClassificationMetadata.Add(patch.ClassificationGuid, new ClassificationMetadata(patch.ClassificationGuid, patch.Classification));
                    }

                    // A repeated UpdateID throws here and lands in the catch, but the
                    // classification added just above has already been kept.
                    msPatchMetadata.Add(uPatch.Identity.UpdateID, patch);
                }
                catch (Exception ex)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("MS::SubmitMetadata => {0}", ex);
                    }
                    // Skips the category scan so that products are only gathered for updates whose
                    // patch metadata was built.
                    continue;
                }
                if (uPatch.Categories != null && uPatch.Categories.Count > 0)
                {
                    ICategoryCollection categories = uPatch.Categories;
                    foreach (ICategory category in categories)
                    {
                        // Category.Type is a string, so it is compared with the enum name
                        // "Product"; categories of any other type are ignored.
                        if (category.Type == CategoryType.Product.ToString())
                        {
                            try
                            {
                                // The first category seen with a given CategoryID wins. A failing
                                // ProductMetadata constructor only drops that one category, and
                                // the loop moves on to the next.
                                if (!msProductMetadata.ContainsKey(category.CategoryID))
                                    msProductMetadata.Add(category.CategoryID, new ProductMetadata(category));
                            }
                            catch (Exception ex)
                            {
                                if (_logger.IsErrorEnabled)
                                {
                                    _logger.ErrorFormat("MS::SubmitMetadata => {0}", ex);
                                }
                            }
                        }
                    }
                }
            }
            #endregion

            //add the metadata data to "patchmetadata.xml","productmetadata.xml" and "classificationmetadata.xml"  fileif there is a change in metadata

            #region Submit metadata
            _logger.GlobalTrace("Before Submitting data to META DATA TABLES");

            // Order matters: DeltaPatchMetadata adds the third-party patches into msPatchMetadata,
            // so nothing after it may treat that dictionary as Microsoft-only. Classification
            // handling uses separate dictionaries and is unaffected.
            DeltaProductMetadata(msProductMetadata, tpProductMetadata);
            DeltaPatchMetadata(msPatchMetadata, tpPatchMetadata);
            DeltaClassificationMetadata(msClassificationMetadata, tpClassificationMetadata);

            _logger.GlobalTrace("After Submitting data to META DATA TABLES");
            #endregion
        }

        /// <summary>
        /// Diffs products by Id against productmetadata.xml and submits the changed ones. For
        /// example, with cache {A equal, B changed} and Microsoft {A, B, C}, submitList becomes {B,
        /// C} and the Microsoft count is 2. A third-party D missing from the cache then makes the
        /// third-party count 1.
        /// </summary>
        private void DeltaProductMetadata(Dictionary<string, ProductMetadata> msProductMetadata, Dictionary<string, ProductMetadata> tpProductMetadata)
        {
            _logger.TraceFormat("MS::DeltaProductMetadata => TotalProducts[{0}] MicrosoftProducts[{1}] ThirdPartyProducts[{2}]", (msProductMetadata.Count + tpProductMetadata.Count), msProductMetadata.Count, tpProductMetadata.Count);

            SerializeProductMetadata provider = new SerializeProductMetadata();
            // Read empties the list when the file is missing or unreadable. In that case every
            // product counts as changed and everything is resubmitted.
            provider.Read();
            List<ProductMetadata> list = provider.ProductMetadata;

            Dictionary<string, ProductMetadata> submitList = new Dictionary<string, ProductMetadata>();
            bool match;
            foreach (KeyValuePair<string, ProductMetadata> completeMetadataItem in msProductMetadata)
            {
                match = false;
                // A linear scan per item. The first cached entry with the same Id decides the
                // result, and an Id absent from the cache leaves match false, so the product is
                // submitted.
                foreach (ProductMetadata existingDatabaseMetadataItem in list)
                {
                    if (String.CompareOrdinal(completeMetadataItem.Value.Id, existingDatabaseMetadataItem.Id) == 0)
                    {
                        // A matching Id alone is not enough: the full record must compare equal
                        // through ProductMetadata.Equals, otherwise the product is resent.
                        match = completeMetadataItem.Value.Equals(existingDatabaseMetadataItem);
                        break;
                    }
                }
                if (!match)
                {
                    submitList.Add(completeMetadataItem.Key, completeMetadataItem.Value);
                }
            }
            // Taken before the third-party loop, so subtracting it from the final count gives the
            // third-party share. Both counts are used only for logging.
            int microsoftProductsCount = submitList.Count;
            foreach (KeyValuePair<string, ProductMetadata> completeMetadataItem in tpProductMetadata)
            {
                match = false;
                foreach (ProductMetadata existingDatabaseMetadataItem in list)
                {
                    if (String.CompareOrdinal(completeMetadataItem.Value.Id, existingDatabaseMetadataItem.Id) == 0)
                    {
                        match = completeMetadataItem.Value.Equals(existingDatabaseMetadataItem);
                        break;
                    }
                }
                if (!match)
                {
                    // Throws ArgumentException if a third-party key equals a Microsoft key that
                    // was also added to submitList. The exception propagates out of
                    // SubmitMetadata.
                    submitList.Add(completeMetadataItem.Key, completeMetadataItem.Value);
                }
            }
            int thirdPartyProductsCount = submitList.Count - microsoftProductsCount;

            // Starts true so that a run with no differences still rewrites the cache. Only a
            // failed submission leaves the old file in place, which makes the same items show as
            // changed on the next run.
            bool bWriteAll = true;

            if (submitList.Count > 0)
            {
                bWriteAll = SubmitProductMetadata(submitList, microsoftProductsCount, thirdPartyProductsCount);
            }
            else
            {
                _logger.Trace("MS::DeltaProductMetadata => No submission needed. There is no change in product metadata");
            }

            if (bWriteAll)
            {
                // The cache is replaced with the full current set, not merged. Products cached
                // earlier but absent from this run's dictionaries are therefore dropped from the
                // file.
                list = new List<ProductMetadata>();
                foreach (KeyValuePair<string, ProductMetadata> completeMetadataItem in msProductMetadata)
                {
                    list.Add(completeMetadataItem.Value);
                }
                foreach (KeyValuePair<string, ProductMetadata> completeMetadataItem in tpProductMetadata)
                {
                    list.Add(completeMetadataItem.Value);
                }
                provider.ProductMetadata = list;
                // Write logs and swallows I/O or serialization errors, so a failed write only
                // causes a resubmission on the next run.
                provider.Write();
            }
        }

        /// <summary>
        /// Same diff-submit-cache flow as DeltaProductMetadata, but matching on Guid against
        /// patchmetadata.xml. Afterwards it also passes the combined Microsoft and third-party
        /// patches to ThirdPartyMngr, whatever the submission result.
        /// </summary>
        private void DeltaPatchMetadata(Dictionary<string, PatchMetadata> msPatchMetadata, Dictionary<string, PatchMetadata> tpPatchMetadata)
        {
            _logger.TraceFormat("MS::DeltaPatchMetadata => TotalPatches[{0}] MicrosoftPatches[{1}] ThirdPartyPatches[{2}]", (msPatchMetadata.Count + tpPatchMetadata.Count), msPatchMetadata.Count, tpPatchMetadata.Count);

            SerializePatchMetadata provider = new SerializePatchMetadata();
            provider.Read();
            List<PatchMetadata> list = provider.PatchMetadata;
            Dictionary<string, PatchMetadata> submitList = new Dictionary<string, PatchMetadata>();
            bool match;
            foreach (KeyValuePair<string, PatchMetadata> completeMetadataItem in msPatchMetadata)
            {
                match = false;
                foreach (PatchMetadata existingDatabaseMetadataItem in list)
                {
                    if (String.CompareOrdinal(completeMetadataItem.Value.Guid, existingDatabaseMetadataItem.Guid) == 0)
                    {
                        match = completeMetadataItem.Value.Equals(existingDatabaseMetadataItem);
                        break;
                    }
                }
                if (!match)
                {
                    submitList.Add(completeMetadataItem.Key, completeMetadataItem.Value);
                }
            }
            // Despite the name, this holds the number of changed Microsoft patches. It and the
            // third-party count feed only the trace line in SubmitPatchMetadata.
            int microsoftProductsCount = submitList.Count;
            foreach (KeyValuePair<string, PatchMetadata> completeMetadataItem in tpPatchMetadata)
            {
                match = false;
                foreach (PatchMetadata existingDatabaseMetadataItem in list)
                {
                    if (String.CompareOrdinal(completeMetadataItem.Value.Guid, existingDatabaseMetadataItem.Guid) == 0)
                    {
                        match = completeMetadataItem.Value.Equals(existingDatabaseMetadataItem);
                        break;
                    }
                }
                if (!match)
                {
                    // As with products, a third-party key already added from the Microsoft side
                    // throws here.
                    submitList.Add(completeMetadataItem.Key, completeMetadataItem.Value);
                }
            }
            int thirdPartyProductsCount = submitList.Count - microsoftProductsCount;
            bool bWriteAll = true;

            if (submitList.Count > 0)
            {
                bWriteAll = SubmitPatchMetadata(submitList, microsoftProductsCount, thirdPartyProductsCount);
            }
            else
            {
                _logger.Trace("MS::DeltaPatchMetadata => No submission needed. There is no change in patch metadata");
            }

            if (bWriteAll)
            {
                list = new List<PatchMetadata>();
                foreach (KeyValuePair<string, PatchMetadata> completeMetadataItem in msPatchMetadata)
                {
                    list.Add(completeMetadataItem.Value);
                }
                foreach (KeyValuePair<string, PatchMetadata> completeMetadataItem in tpPatchMetadata)
                {
                    list.Add(completeMetadataItem.Value);
                }
                provider.PatchMetadata = list;
                provider.Write();
            }

            // An alias, not a copy: the third-party patches are added into msPatchMetadata itself.
            // A key present in both dictionaries throws ArgumentException at the Add below.
            Dictionary<string, PatchMetadata> completeMetadata = msPatchMetadata;
            foreach (KeyValuePair<string, PatchMetadata> tpCache in tpPatchMetadata)
            {
                completeMetadata.Add(tpCache.Key, tpCache.Value);
            }
            // Receives every patch from this run, whether or not the server submission or the
            // cache write succeeded.
            ThirdPartyMngr.Instance.WritePatchMetadata(completeMetadata);
        }

        /// <summary>
        /// Same flow for classifications against classificationmetadata.xml. The third-party
        /// dictionary holds only the single entry seeded in SubmitMetadata, so it is resent
        /// whenever the cache lacks or differs from it.
        /// </summary>
        private void DeltaClassificationMetadata(Dictionary<string, ClassificationMetadata> msClassificationMetadata, Dictionary<string, ClassificationMetadata> tpClassificationMetadata)
        {
            _logger.TraceFormat("MS::DeltaClassificationMetadata => TotalClassifications[{0}] MicrosoftClassifications[{1}] ThirdPartyClassifications[{2}]", (msClassificationMetadata.Count + tpClassificationMetadata.Count), msClassificationMetadata.Count, tpClassificationMetadata.Count);

            SerializeClassificationMetadata provider = new SerializeClassificationMetadata();
            provider.Read();
            List<ClassificationMetadata> list = provider.ClassificationMetadata;

            Dictionary<string, ClassificationMetadata> submitList = new Dictionary<string, ClassificationMetadata>();
            bool match;
            foreach (KeyValuePair<string, ClassificationMetadata> completeMetadataItem in msClassificationMetadata)
            {
                match = false;
                foreach (ClassificationMetadata existingDatabaseMetadataItem in list)
                {
                    if (String.CompareOrdinal(completeMetadataItem.Value.Id, existingDatabaseMetadataItem.Id) == 0)
                    {
                        match = completeMetadataItem.Value.Equals(existingDatabaseMetadataItem);
                        break;
                    }
                }
                if (!match)
                {
                    submitList.Add(completeMetadataItem.Key, completeMetadataItem.Value);
                }
            }
            // Despite the name, this holds the number of changed Microsoft classifications.
            int microsoftProductsCount = submitList.Count;
            foreach (KeyValuePair<string, ClassificationMetadata> completeMetadataItem in tpClassificationMetadata)
            {
                match = false;
                foreach (ClassificationMetadata existingDatabaseMetadataItem in list)
                {
                    if (String.CompareOrdinal(completeMetadataItem.Value.Id, existingDatabaseMetadataItem.Id) == 0)
                    {
                        match = completeMetadataItem.Value.Equals(existingDatabaseMetadataItem);
                        break;
                    }
                }
                if (!match)
                {
                    submitList.Add(completeMetadataItem.Key, completeMetadataItem.Value);
                }
            }
            int thirdPartyProductsCount = submitList.Count - microsoftProductsCount;

            bool bWriteAll = true;

            // The submission result controls whether the cache below is rewritten.
            if (submitList.Count > 0)
            {
                bWriteAll = SubmitClassifications(submitList, microsoftProductsCount, thirdPartyProductsCount);
            }
            else
            {
                _logger.TraceFormat("MS::DeltaClassificationMetadata => No submission needed. There is no change in classification metadata");
            }

            if (bWriteAll)
            {
                list = new List<ClassificationMetadata>();
                foreach (KeyValuePair<string, ClassificationMetadata> completeMetadataItem in msClassificationMetadata)
                {
                    list.Add(completeMetadataItem.Value);
                }
                foreach (KeyValuePair<string, ClassificationMetadata> completeMetadataItem in tpClassificationMetadata)
                {
                    list.Add(completeMetadataItem.Value);
                }
                provider.ClassificationMetadata = list;
                provider.Write();
            }
        }

        /// <summary>
        /// Flattens products into rows of id, name and parentid and sends them as "patch_product".
        /// Each product's Parent chain is walked, so ancestors are sent even when unchanged. For
        /// example, a changed C with parent P and grandparent F yields rows C(parentid P),
        /// P(parentid F) and F(parentid empty string).
        /// </summary>
        private bool SubmitProductMetadata(Dictionary<string, ProductMetadata> metadata, int msProducts, int tpProducts)
        {
            _logger.TraceFormat("MS::SubmitProductMetadata => TotalProducts[{0}] MicrosoftProducts[{1}] ThirdPartyProducts[{2}]", metadata.Count, msProducts, tpProducts);

            List<T_KeyValuePair> colItems = new List<T_KeyValuePair>();
            List<T_KeyValuePair[]> keyvalueArray = new List<T_KeyValuePair[]>();
            // Remembers Ids already emitted during this call, so a parent shared by several
            // changed products is sent once.
            List<string> submittedProducts = new List<string>();

            foreach (ProductMetadata pInfo in metadata.Values)
            {
                for (ProductMetadata prod = pInfo; prod != null; prod = prod.Parent)
                {
                    // The buffer is reused for every row. ToArray copies it into keyvalueArray
                    // before the next Clear, so earlier rows are not overwritten.
                    colItems.Clear();
                    // List.Contains is a linear search, and a product already emitted stops
                    // nothing: the loop still climbs to its parents, which are skipped the same
                    // way.
                    if (!submittedProducts.Contains(prod.Id))
                    {
                        submittedProducts.Add(prod.Id);

                        T_KeyValuePair keyValuePair = new T_KeyValuePair();
                        keyValuePair.Key = "id";
                        keyValuePair.Value = prod.Id;
                        colItems.Add(keyValuePair);

                        keyValuePair = new T_KeyValuePair();
                        keyValuePair.Key = "name";
                        keyValuePair.Value = prod.Name;
                        colItems.Add(keyValuePair);

                        keyValuePair = new T_KeyValuePair();
                        keyValuePair.Key = "parentid";
                        // A root product, with no Parent, is sent with an empty parentid.
                        keyValuePair.Value = prod.Parent != null ? prod.Parent.Id : string.Empty;
                        colItems.Add(keyValuePair);

                        keyvalueArray.Add(colItems.ToArray());
                    }
                }
            }
            // Returning true with no server call counts as success, so the caller still rewrites
            // the cache.
            if (keyvalueArray.Count == 0)
            {
                return true;
            }

            //submit the metadata to server
            if (!ServerProxy.Instance.SubmitPatchMetatdata("patch_product", keyvalueArray.ToArray()))
            {
                // A false result from the proxy makes the caller skip the cache write, so these
                // products are diffed as changed and sent again on the next run.
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("MS::SubmitProductMetadata => Submission failed");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one row per changed patch under "patch", each with the same seventeen keys in a
        /// fixed order. Boolean fields are sent through ToString, giving "True" or "False". The two
        /// counts are used only for the trace line.
        /// </summary>
        private bool SubmitPatchMetadata(Dictionary<string, PatchMetadata> metadata, int msPatches, int tpPatches)
        {
            _logger.TraceFormat("MS::SubmitPatchMetadata => TotalPatches[{0}] MicrosoftPatches[{1}] ThirdPartyPatches[{2}]", metadata.Count, msPatches, tpPatches);

            List<T_KeyValuePair> colItems = new List<T_KeyValuePair>();
            List<T_KeyValuePair[]> keyvalueArray = new List<T_KeyValuePair[]>();

            foreach (PatchMetadata item in metadata.Values)
            {
                // Cleared for every patch; the ToArray call at the end of the iteration keeps each
                // row independent.
                colItems.Clear();
                T_KeyValuePair keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "patchguid";
                keyValuePair.Value = item.Guid;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "title";
                keyValuePair.Value = item.Title;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "description";
                keyValuePair.Value = item.Description;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "severity";
                keyValuePair.Value = item.Severity;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "creationdate";
                keyValuePair.Value = item.CreationDate;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "classification";
                // Carries the classification guid rather than its name. This is the value
                // SubmitClassifications sends as "guid" for the "patch_classification" rows.
                keyValuePair.Value = item.ClassificationGuid;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "infourls";
                keyValuePair.Value = item.InfoUrls;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "kbnumbers";
                keyValuePair.Value = item.Kbid;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "uninstallsupported";
                keyValuePair.Value = item.UninstallSupported.ToString();
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "eula";
                keyValuePair.Value = item.Eula;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "products";
                // Carries ProductGuid, the product reference of the patch, in the same form
                // PatchMetadata stores it.
                keyValuePair.Value = item.ProductGuid;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "removable";
                keyValuePair.Value = item.Removable.ToString();
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "restartbehavior";
                keyValuePair.Value = item.RestartBehaviour;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "mayrequestuserinput";
                keyValuePair.Value = item.MayRequestUserInput.ToString();
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "mustbeinstalledexclusively";
                keyValuePair.Value = item.ExclusiveInstall.ToString();
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "updatessupersededbythisupdate";
                keyValuePair.Value = item.SupersedingUpdates;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "languagessupported";
                keyValuePair.Value = item.LanguagesSupported;
                colItems.Add(keyValuePair);

                keyvalueArray.Add(colItems.ToArray());
            }

            // Only reached with an empty row list when metadata itself is empty, and then no
            // server call is made.
            if (keyvalueArray.Count == 0)
            {
                return true;
            }

            //submit the metadata to server
            if (!ServerProxy.Instance.SubmitPatchMetatdata("patch", keyvalueArray.ToArray()))
            {
                // On failure the caller leaves patchmetadata.xml untouched, but ThirdPartyMngr is
                // still given the patches.
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("MS::SubmitPatchMetadata => Submission failed");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends each changed classification as a two-field row, guid and classificationname, under
        /// "patch_classification". The two counts are used only for logging.
        /// </summary>
        private bool SubmitClassifications(Dictionary<string, ClassificationMetadata> metadata, int msClassifications, int tpClassifications)
        {
            _logger.TraceFormat("MS::SubmitClassifications => TotalClassifications[{0}] MicrosoftClassifications[{1}] ThirdPartyClassifications[{2}]", metadata.Count, msClassifications, tpClassifications);
            List<T_KeyValuePair> colItems = new List<T_KeyValuePair>();
            List<T_KeyValuePair[]> keyvalueArray = new List<T_KeyValuePair[]>();

            foreach (KeyValuePair<string, ClassificationMetadata> item in metadata)
            {
                colItems.Clear();
                T_KeyValuePair keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "guid";
                keyValuePair.Value = item.Value.Id;
                colItems.Add(keyValuePair);

                keyValuePair = new T_KeyValuePair();
                keyValuePair.Key = "classificationname";
                keyValuePair.Value = item.Value.Name;
                colItems.Add(keyValuePair);

                keyvalueArray.Add(colItems.ToArray());
            }

            if (keyvalueArray.Count == 0)
            {
                return true;
            }

            //submit the metadata to server
            if (!ServerProxy.Instance.SubmitPatchMetatdata("patch_classification", keyvalueArray.ToArray()))
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("MS::SubmitClassifications => Submission failed");
                }
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// XML cache of product metadata. The serializer writes this object itself, so the public list
    /// property becomes repeated ProductMetadata elements in productmetadata.xml. Read must run
    /// before the list is used, and Write persists whatever list was assigned.
    /// </summary>
    [Serializable()]
    public class SerializeProductMetadata
    {
        readonly AgentLog _logger = AgentLog.GetLogger(AgentLog.LoggerType.WindowsUpdate);

        /// <summary>
        /// Built for this type in each instance, and reused by both Read and Write.
        /// </summary>
        private readonly XmlSerializer _serializer;
        private List<ProductMetadata> _productMetadata;
        readonly string _file;

        public SerializeProductMetadata()
        {
            _serializer = new XmlSerializer(typeof(SerializeProductMetadata));
            _productMetadata = new List<ProductMetadata>();
            // The file sits directly in the patch management folder and is joined with a literal
            // backslash separator.
            _file = Utility.GetPatchManagementFolder() + "\\productmetadata.xml";
        }

        [XmlElement("ProductMetadata")]
        public List<ProductMetadata> ProductMetadata
        {
            get { return _productMetadata; }
            set { _productMetadata = value; }
        }

        /// <summary>
        /// File.CreateText truncates any existing file, so a failure part-way through serialization
        /// can leave it incomplete. The next Read would then fail, log, and return an empty list.
        /// </summary>
        public void Write()
        {
            try
            {
                using (TextWriter writer = File.CreateText(_file))
                {
                    _serializer.Serialize(writer, this);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("SerializeProductMetadata.Write => {0}", ex);
                }
            }
        }

        /// <summary>
        /// Clears before loading, so a missing file or a failed deserialization yields an empty
        /// list rather than stale contents. Every item is then treated as changed.
        /// </summary>
        public void Read()
        {
            _productMetadata.Clear();
            if (!File.Exists(_file))
                return;

            SerializeProductMetadata tempObj = null;
            try
            {
                using (TextReader reader = new StreamReader(_file))
                {
                    tempObj = (SerializeProductMetadata)_serializer.Deserialize(reader);
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("SerializeProductMetadata.Read => {0}", ex);
                }
            }
            // Replaces the list reference with the deserialized one. A list obtained from this
            // property before Read is no longer the current one.
            if (tempObj != null)
                ProductMetadata = tempObj.ProductMetadata;
        }
    }

    /// <summary>
    /// XML cache of patch metadata in patchmetadata.xml. It follows the same
    /// Read-then-assign-then-Write contract as SerializeProductMetadata, with entries written as
    /// PatchMetadata elements.
    /// </summary>
    [Serializable()]
    public class SerializePatchMetadata
    {
        readonly AgentLog _logger = AgentLog.GetLogger(AgentLog.LoggerType.WindowsUpdate);

        private readonly XmlSerializer _serializer = null;
        private List<PatchMetadata> _patchMetadata = null;
        readonly string _file;

        public SerializePatchMetadata()
        {
            _serializer = new XmlSerializer(typeof(SerializePatchMetadata));
            _patchMetadata = new List<PatchMetadata>();
            _file = Utility.GetPatchManagementFolder() + "\\patchmetadata.xml";
        }

        [XmlElement("PatchMetadata")]
        public List<PatchMetadata> PatchMetadata
        {
            get { return _patchMetadata; }
            set { _patchMetadata = value; }
        }

        /// <summary>
        /// Overwrites the whole file. Errors are only logged, so the caller cannot tell whether the
        /// cache was updated.
        /// </summary>
        public void Write()
        {
            try
            {
                using (TextWriter writer = File.CreateText(_file))
                {
                    _serializer.Serialize(writer, this);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("SerializePatchMetadata.Write => {0}", ex);
                }
            }
        }

        /// <summary>
        /// A missing or unreadable file leaves the list empty. DeltaPatchMetadata then submits
        /// every patch it holds.
        /// </summary>
        public void Read()
        {
            _patchMetadata.Clear();
            if (!File.Exists(_file))
                return;

            SerializePatchMetadata tempObj = null;
            try
            {
                using (TextReader reader = new StreamReader(_file))
                {
                    tempObj = (SerializePatchMetadata)_serializer.Deserialize(reader);
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("SerializePatchMetadata.Read => {0}", ex);
                }
            }
            if (tempObj != null)
                PatchMetadata = tempObj.PatchMetadata;
        }
    }

    /// <summary>
    /// XML cache of classification metadata in classificationmetadata.xml, with entries written as
    /// ClassificationMetadata elements. The same contract applies: Read first, assign the full
    /// list, then Write.
    /// </summary>
    [Serializable()]
    public class SerializeClassificationMetadata
    {
        readonly AgentLog _logger = AgentLog.GetLogger(AgentLog.LoggerType.WindowsUpdate);

        private readonly XmlSerializer _serializer;
        private List<ClassificationMetadata> _classificationMetadata;
        readonly string _file;

        public SerializeClassificationMetadata()
        {
            _serializer = new XmlSerializer(typeof(SerializeClassificationMetadata));
            _classificationMetadata = new List<ClassificationMetadata>();
            _file = Utility.GetPatchManagementFolder() + "\\classificationmetadata.xml";
        }

        [XmlElement("ClassificationMetadata")]
        public List<ClassificationMetadata> ClassificationMetadata
        {
            get { return _classificationMetadata; }
            set { _classificationMetadata = value; }
        }

        public void Write()
        {
            try
            {
                using (TextWriter writer = File.CreateText(_file))
                {
                    _serializer.Serialize(writer, this);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("SerializeClassificationMetadata.Write => {0}", ex);
                }
            }
        }

        public void Read()
        {
            // Clearing first means a failed read never mixes old and new entries. The result is an
            // empty list, and every classification is resubmitted.
            _classificationMetadata.Clear();
            if (!File.Exists(_file))
                return;

            SerializeClassificationMetadata tempObj = null;
            try
            {
                using (TextReader reader = new StreamReader(_file))
                {
                    tempObj = (SerializeClassificationMetadata)_serializer.Deserialize(reader);
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("SerializeClassificationMetadata.Read => {0}", ex);
                }
            }
            // Left empty when deserialization threw, because tempObj is still null.
            if (tempObj != null)
                ClassificationMetadata = tempObj.ClassificationMetadata;
        }
    }
}
