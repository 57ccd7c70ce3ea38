// Stand-in for PEAK's Zorro.Core: Optionable<T>, Singleton<T>, SingletonAsset<T> and Util.
using System;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>A value that may be absent.</summary>
    public struct Optionable<T>
    {
        private readonly bool hasValue;
        private readonly T value;

        private Optionable(T value)
        {
            hasValue = true;
            this.value = value;
        }

        public static Optionable<T> Some(T value) => new Optionable<T>(value);
        public static Optionable<T> None => default;

        public bool IsSome => hasValue;
        public bool IsNone => !hasValue;

        public T Value
        {
            get
            {
                if (!hasValue) throw new InvalidOperationException("Optionable has no value.");
                return value;
            }
        }

        public override string ToString() => hasValue ? "Some(" + value + ")" : "None";
    }

    /// <summary>A scene behaviour of which there is one: Instance is the one in the scene.</summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null) instance = FindAnyObjectByType<T>();
                return instance;
            }
        }
    }

    /// <summary>A game asset of which there is one. The host (or PEAKLib) may set it; otherwise it is
    /// created the first time it is asked for.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject, new()
    {
        // internal: PeakHost.Reset clears it.
        internal static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null) instance = new T();
                return instance;
            }
        }
    }

    public static class Util
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>A sample of the normal distribution with that mean and standard deviation (Box-Muller).</summary>
        public static float GenerateNormalDistribution(float mean, float standardDeviation)
        {
            double u1 = 1.0 - random.NextDouble();
            double u2 = random.NextDouble();
            double normal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
            return mean + standardDeviation * (float)normal;
        }
    }
}
