namespace MyDownloader.Core
{
    /// <summary>
    /// A page's location keeps the page address in URL and its resolved link in
    /// AdditionalResourceInfo. A resolved link keeps the direct address in URL and the raw HTTP
    /// request that fetches it in HEADERS.
    /// </summary>
    public class ResourceLocation
    {
        #region Public Fields

        public string URL;
        public string HEADERS;
        public ResourceLocation AdditionalResourceInfo;

        #endregion
    }
}
