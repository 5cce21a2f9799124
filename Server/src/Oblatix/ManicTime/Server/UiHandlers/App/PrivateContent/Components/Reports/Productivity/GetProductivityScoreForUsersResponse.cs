/*
 * Wraps the per-user productivity scores sent back to the UI.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity;

public record GetProductivityScoreForUsersResponse(ProductivityScore[] Scores);
