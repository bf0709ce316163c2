/*
 * Outcomes of a manual log insert. Failed is zero, so it is the default value.
 */
namespace Zaldelin.Shared.Models;

public enum ManualLogResult
{
    Failed,
    Inserted,
    NoEncryptionKey,
    InvalidRequest,
}
