using System;
using System.Globalization;

namespace ShowForgiveMeTimer
{
    // Pure math, no Unity/RoR2 references.
    public static class TimerMath
    {
        // At or below this many seconds left, Urgency reports 1.
        public const float ShortTimeThreshold = 3f;

        // At or below this many seconds left, Urgency reports 2.
        public const float LastSecondThreshold = 1f;

        // Seconds left for a boneco.
        //   duration > 0: lifetime rounded up to whole seconds, minus up to one
        //                 second already aged, plus removalTime.
        //   otherwise:    removalTime - fixedAge.
        // Never negative.
        public static float Remaining(float duration, float fixedAge, float removalTime)
        {
            float removal = Math.Max(0f, removalTime);
            float age = Math.Max(0f, fixedAge);

            if (duration > 0f)
            {
                // At most one second of age is taken off. For example, duration 5.3, age 0.4 and
                // removal 2 give 6 - 0.4 + 2 = 7.6. With age 3 the result is 6 - 1 + 2 = 7.
                float unaccounted = Math.Min(age, 1f);
                return Math.Max(0f, (float)Math.Ceiling(duration) - unaccounted + removal);
            }

            return Math.Max(0f, removal - age);
        }

        // Same as Remaining(), but counted in FixedUpdate steps of fixedDeltaTime,
        // accumulated in floats. A step outside (0.0005, 0.5] falls back to the
        // plain formula.
        public static float Remaining(float duration, float fixedAge, float removalTime,
            float fixedDeltaTime)
        {
            // Written as negations so that a NaN step also falls back.
            if (!(fixedDeltaTime > 0.0005f) || !(fixedDeltaTime <= 0.5f))
                return Remaining(duration, fixedAge, removalTime);

            float removal = Math.Max(0f, removalTime);
            float age = Math.Max(0f, fixedAge);

            if (duration > 0f)
            {
                int lived = (int)Math.Ceiling(duration);

                int prelude = StepsUntil(age, 1f, fixedDeltaTime);
                // The first second is covered by the prelude, so a duration up to 1 adds no middle
                // steps.
                int middle = (lived - 1) * StepsUntil(0f, 1f, fixedDeltaTime);
                // StepsUntil returns at least 1, so with duration > 0 the result is never below
                // two steps, even when removal is 0.
                int tail = StepsUntil(0f, removal, fixedDeltaTime);
                return (prelude + middle + tail) * fixedDeltaTime;
            }

            // This is at least one step, even when age has already passed removal.
            return StepsUntil(age, removal, fixedDeltaTime) * fixedDeltaTime;
        }

        // FixedUpdate steps until the counter reaches `target`,
        // accumulated in floats (timer += dt); at least one step,
        // capped against a non-progressing step.
        public static int StepsUntil(float start, float target, float dt)
        {
            float s = start;
            int n = 0;
            // The do-while counts one step even when start is already at or past target.
            do
            {
                s += dt;
                n++;
            } while (s < target && n < 100000);
            return n;
        }

        // Display value: takes the time since the last FixedUpdate step off the
        // remaining time, so the display moves between steps. That gap is capped
        // at one step, and the result never goes below zero.
        public static float Smooth(float remaining, float sinceLastFixedStep,
            float fixedDeltaTime)
        {
            float dt = Math.Max(0f, fixedDeltaTime);
            // For example, remaining 4.0, 0.03 since the last step and dt 0.02 give 3.98.
            float gap = Math.Min(Math.Max(0f, sinceLastFixedStep), dt);
            return Math.Max(0f, remaining - gap);
        }

        public static float Fraction(float remaining, float fullLifetime)
        {
            // Unknown lifetime (0) - show a full bar rather than dividing by zero.
            if (fullLifetime <= 0.01f)
                return remaining > 0f ? 1f : 0f;

            float f = remaining / fullLifetime;
            return f < 0f ? 0f : (f > 1f ? 1f : f);
        }

        // 0 = normal, 1 = short, 2 = last second.
        public static int Urgency(float remaining)
        {
            // The lower threshold is checked first; in the other order 2 would never be returned.
            if (remaining <= LastSecondThreshold) return 2;
            if (remaining <= ShortTimeThreshold) return 1;
            return 0;
        }

        public static string Format(float remaining, bool tenths)
        {
            float r = Math.Max(0f, remaining);
            if (tenths)
            {
                // Rounded up to the next tenth, so 0.0 only shows at zero.
                double shown = Math.Ceiling(r * 10.0 - 1e-4) / 10.0;
                // This also covers a ceiling of -0.0, which would otherwise format as "-0.0".
                if (shown <= 0.0)
                    return "0.0";
                // The invariant culture keeps "." as the decimal point whatever the locale.
                return shown.ToString("0.0", CultureInfo.InvariantCulture);
            }
            // Whole seconds are rounded up, so 6.4 shows 7 and 7.0 shows 7.
            return Math.Max(0, (int)Math.Ceiling(r - 1e-4)).ToString(CultureInfo.InvariantCulture);
        }

        // cm -> pixels at the given DPI. A DPI outside 50..600 (not known yet)
        // falls back to 96.
        public static float CmToPixels(float cm, float dpi)
        {
            float usableDpi = (dpi >= 50f && dpi <= 600f) ? dpi : 96f;

            // For example, 3.2 cm at 96 DPI is about 120.9 px.
            return cm / 2.54f * usableDpi;
        }
    }
}
