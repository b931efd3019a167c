/*
 * Finds a file entity by path: everything before the last segment is resolved as a directory
 * through FileStorageService, then the last segment is looked up inside it.
 */
using System.Linq;
using QuaraNo.Cms.FileStorage.Api.Common;
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Extensions
{
    public static class FileStorageServiceExtension
    {
        public static FileStorageEntity? GetFile(
            this FileStorageService filestorage,
            EntityHelper helper,
            CmsRequestContext context,
            string path
        )
        {
            // A single leading slash is dropped, so "/docs/a.txt" splits into "docs" and "a.txt",
            // giving directory part ["docs"] and file name "a.txt".
            List<string> directories = (path.StartsWith("/") ? path.Substring(1) : path).Split('/').ToList();

            if (directories.IsEmpty())
            {
                return null;
            }

            string filename = directories.Last();
            FileStorageEntity? directory = filestorage.GetDirectoryEntity(helper, context, directories.GetRange(0, directories.Count - 1));

            if (!directory.Exists())
            {
                return null;
            }

            return filestorage.GetFile(helper, context, directory, filename);
        }
    }
}
