/*
 * Access levels as bit flags: Denied 0, Read 1, and Write 3, which includes Read's bit so Write
 * implies Read.
 */
using QuaraNo.Cms.FileStorage.Api.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.FileStorage.Api.Entities
{
    public enum FileStorageAccess
    {
        Read = 0x01,
        Write = FileStorageAccess.Read | 0x02,
        Denied = 0
    }
}
