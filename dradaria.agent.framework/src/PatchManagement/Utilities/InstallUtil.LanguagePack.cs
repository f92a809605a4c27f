using WUApiLib;

namespace dradaria.agent.framework.PatchManagement.Utilities
{
    public partial class InstallUtil
    {
        /// <summary>
        /// An update is a language pack when any of its categories is the Windows 7 language pack
        /// category; such updates are installed by BatchInstallLanguagePack, not in the batch.
        /// </summary>
        private static bool IsLanguagePack(IUpdate update)
        {
            if (update.Categories == null)
            {
                return false;
            }

            foreach (ICategory category in update.Categories)
            {
                if (IsLanguagePackCategory(category))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
