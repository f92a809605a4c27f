/*
 * Fetches a repository item by object id through the shared ServerEIService instance and returns
 * its PolicyFile as text. Get_WSDL takes every connection setting from the static
 * DravoVikConfiguration properties, which DravoVikConfiguration.Initialize fills. It returns 0
 * with strAmp set on success and 1 when nothing usable comes back.
 */
using System;

namespace PolicyExecutor.dataProvider
{
    public class DataproviderWSDL
    {
        #region Fields

        private static string User { get; set; }
        private static string Password { get; set; }
               
        #endregion

        #region Methods

        public static int Initialize()
        {
            try
            {
                return 0;
            }
            catch(Exception)
            {
                return 1;
            }
        }
         
        public static int Get_WSDL(string strObjectId, ref string strAmp)
        {
            try
            {
                ServerEIService serverEIService = ServerEIService.Instance;
                // The singleton is initialized again with the proxy settings on every call, before
                // its Url is set.
                serverEIService.Initialize(DravoVikConfiguration.ProxyUrl, DravoVikConfiguration.ProxyUser, DravoVikConfiguration.ProxyDomain, DravoVikConfiguration.ProxyPassword);
                serverEIService.Url = DravoVikConfiguration.Url;
                RepositoryItem item = serverEIService.RepositoryItemGet(DravoVikConfiguration.User, DravoVikConfiguration.Password, strObjectId);
                int iRet=1;
                // When the item or its PolicyFile is null, iRet stays 1 and strAmp keeps the
                // caller's value. ASCII decoding turns any byte above 0x7F into '?'.
                if (null != item && null != item.PolicyFile )
                {
                    System.Text.Encoding asiiEncoding = System.Text.Encoding.ASCII;
                    strAmp = asiiEncoding.GetString(item.PolicyFile);
                    iRet = 0;
                }

                return iRet;
            }
            catch (Exception e)
            {
                throw e;
                
            }

        }
        #endregion
    }
}
