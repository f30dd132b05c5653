/*
 * Contract that reports a PointStatus with minutes and ratio, and that boosts, pauses, resumes or
 * unboosts.
 */
using Plugin.App.Enums;

namespace Plugin.App.Interfaces
{
    public interface IControlService
    {
        (PointStatus status, int minutes, float ratio) GetStatus();
        void SetBoost(int minutes, float ratio);
        void SetPause(int minutes);
        void SetResume();
        void SetUnBoost();
    }
}
