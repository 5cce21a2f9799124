/*
 * Wraps an overtime details result as an array of detail items.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime.Details;

public record OvertimeDetailsResponse(OvertimeDetailsItem[] Items);
