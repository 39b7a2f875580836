namespace Dortetro.Main.Services;

/// <summary>The host's channel for user notifications, handed to parameters that may raise them.</summary>
public interface INotificationService
{
}
