namespace PatchManager
{
    /// <summary>
    /// Declared without a modifier, so it is internal to this assembly.
    /// </summary>
    interface IController
    {
        /// <summary>
        /// Reports the current switch state set through Enable and Disable.
        /// </summary>
        bool IsEnabled();

        void Enable();

        void Disable();

        /// <summary>
        /// deal with the configuraiton file change
        /// </summary>
        void ProfileChanged();

        /// <summary>
        /// 
        /// </summary>
        /// <param name="caller"></param>
        void UpdatePatchService(string caller);

        /// <summary>
        /// Both refresh calls take no arguments and return nothing, so callers cannot observe
        /// whether a refresh succeeded.
        /// </summary>
        void RefreshApprovals();

        void RefreshPatchThis();

        /// <summary>
        /// 
        /// </summary>
        /// <param name="cacheSource"></param>
        void CacheSourceChanged(string cacheSource);
    }
}
