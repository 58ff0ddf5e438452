// Stand-in for OtherLoader, the plug-in that loads item asset bundles: it keeps each direct-load request.
// No bundle is loaded; a host reads the requests and does the loading part itself.
using System.Collections.Generic;

namespace OtherLoader
{
    public class OtherLoader
    {
        public record DirectLoad(string FolderPath, string Guid, string Dependencies, string LoadFirst, string LoadAny, string LoadLast);

        public static readonly List<DirectLoad> DirectLoads = new List<DirectLoad>();

        public static void RegisterDirectLoad(string folderPath, string guid, string dependancies, string loadFirst,
            string loadAny, string loadLast)
        {
            DirectLoads.Add(new DirectLoad(folderPath, guid, dependancies, loadFirst, loadAny, loadLast));
        }
    }
}
