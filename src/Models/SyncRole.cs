/*
 * Names whether this machine prompts alone, leads backups or follows a primary.
 */
namespace LorneRia.App.Models;

public enum SyncRole
{
    Standalone,
    Primary,
    Backup
}
