/*
 * States a check can be in: waiting, running, or one of three outcomes.
 */
namespace PSMan.UI.ViewModels
{
    public enum CheckStatus { Pending, Running, Pass, Fail, Warning }
}
