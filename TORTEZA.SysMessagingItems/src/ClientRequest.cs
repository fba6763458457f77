/*
 * Defines colon-prefixed string constants naming client request kinds, such as indexing, search,
 * DLL loading and instance creation, plus a separate PARAMS token.
 */
namespace TORTEZA.SysMessagingItems
{
    public class ClientRequest
    {
        /// <summary>
        /// Being const, these values are compiled into referencing assemblies, so changing one
        /// requires rebuilding those callers.
        /// </summary>
        public const string INDEX = ":INDEX";
        public const string RESET = ":ResetVariables";
        public const string LOAD_DLL = ":LoadDll";
        public const string SEARCH = ":Search";
        public const string CREATE = ":CreateInstance";
        public const string IS_INSTANTIATED = ":IsSearchObjectInstantiated";
        public const string GETLIST_OF_FIELDS = ":GetListOfFieldsForIndexing";
        public const string GETLIST_FROM_XML = ":GetDllNameAndCategoryFromXmlFile";

        public const string PARAMS = ":PARAMS";
    }
}
