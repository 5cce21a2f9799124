/*
 * Leave type identity: a numeric id paired with its display name.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveTypes;

public record LeaveType(int Id, string Name);
