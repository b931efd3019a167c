/*
 * Folds one access entry into a running maximum, so a null Access leaves the current value
 * unchanged and otherwise the higher level wins.
 */
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Cms.FileStorage.Api.Nodes;

namespace QuaraNo.Cms.FileStorage.Api.Extensions
{
    public static class FileStorageNodeAccessExtensions
    {
        public static FileStorageAccess? HighestPermission(this FileStorageNodeAccess permission, FileStorageAccess? currentValue)
        {
            return FileStorageRelation.Highest(permission.Access, currentValue);
        }
    }
}
