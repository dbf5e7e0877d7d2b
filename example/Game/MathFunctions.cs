/*
 * Arithmetic helpers and IJob structs, several of them marked with Burst's BurstCompile attribute.
 * The static methods return sums, a value scaled by a shared mutable static field, or a square
 * root taken through a native import. Each job copies or adds its input fields into Result when
 * Execute runs.
 */
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Jobs;

namespace Game
{
    [BurstCompile]
    public static class MathFunctions
    {
        /// <summary>
        /// Mutable and shared: Scale reads it on each call, so with 0.5, Scale(4) gives 2.
        /// </summary>
        public static float Factor = 0.5f;

        [BurstCompile]
        public static int Add(int a, int b) => a + b;

        [BurstCompile]
        public static float Add(float a, float b) => a + b;

        /// <summary>
        /// Its own FloatMode gives this method an option set apart from the attribute defaults.
        /// </summary>
        [BurstCompile(FloatMode = FloatMode.Fast)]
        public static float Scale(float value) => value * Factor;

        [BurstCompile]
        public static double Root(double value) => Native.sqrt(value);

        public static int Fill(int value)
        {
            // Execute is called directly rather than scheduled, so Result is ready on return:
            // Fill(7) returns 7.
            var job = new FillJob<int> { Value = value };
            job.Execute();
            return job.Result;
        }

        [BurstCompile]
        public struct FillJob<T> : IJob where T : struct
        {
            public T Value;
            public T Result;

            public void Execute()
            {
                Result = Value;
            }
        }

        private static class Native
        {
            /// <summary>
            /// Resolved at run time from the native library named m.
            /// </summary>
            [DllImport("m")]
            public static extern double sqrt(double value);
        }
    }

    [BurstCompile]
    public struct SumJob : IJob
    {
        public int A;
        public int B;
        public int Result;

        public void Execute()
        {
            Result = A + B;
        }
    }

    public struct CopyJob : IJob
    {
        public int Value;
        public int Result;

        public void Execute()
        {
            Result = Value;
        }
    }

    public static class Text
    {
        public static int Length(string text) => text.Length;
    }
}
