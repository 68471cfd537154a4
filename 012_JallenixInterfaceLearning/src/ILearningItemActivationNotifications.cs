/*
 * Exposes a nullable event carrying a learner id and activated item keys.
 */
namespace Jallenix.Interface.Learning;

public interface ILearningItemActivationNotifications
{
    event EventHandler<LearningItemsActivatedEventArgs>? LearningItemsActivated;
}
