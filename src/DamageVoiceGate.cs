/*
 * Allows a play only when the value dropped and the cooldown since the last allowed play has
 * passed.
 */
namespace CalsaRia
{
    internal sealed class DamageVoiceGate
    {
        private double next;
        internal bool TryPlay(float before, float after, double now, double cooldown)
        {
            if (!(after < before) || now < next) return false;
            next = now + cooldown;
            return true;
        }
    }
}
