/*
 * Fluent shortcuts on storage entities and node models, each forwarding its receiver to the
 * matching FileStorageService method, which does the real work of building the model or the
 * proposed file and directory location.
 */
using System.IO;
using QuaraNo.Cms.FileStorage.Api.Common;
using QuaraNo.Cms.FileStorage.Api.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Extensions
{
    public static class FileStorageEntityExtension
    {
        public static FileStorageFileModel AsFileStorageModel(this FileStorageEntity fileEntity, FileStorageService service)
        {
            return service.AsFileStorageModel(fileEntity);
        }

        public static FileInfo GetProposedFileInfo(this FileStorageEntity entity, FileStorageService service)
        {
            return service.GetProposedFileInfo(entity);
        }

        /// <summary>
        /// Lets SimpleFileStorageNodeModel subtypes reach the service's node-model overload.
        /// </summary>
        public static FileInfo GetProposedFileInfo<T>(this T node, FileStorageService service) where T : SimpleFileStorageNodeModel, new()
        {
            return service.GetProposedFileInfo(node);
        }

        public static DirectoryInfo GetProposedDirectoryInfo(this FileStorageEntity entity, FileStorageService service)
        {
            return service.GetProposedDirectoryInfo(entity);
        }
    }
}
