/*
 * Lists five status values a lock flow can report, from acquisition to error.
 */
namespace PriteNix.bitrix24.Models
{
  public enum LockFlowStatus
  {
    Acquired,
    Locked,
    Released,
    Unauthorized,
    Error
  }
}
