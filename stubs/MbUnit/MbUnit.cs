// Stand-in for MbUnit and Gallio, which no registry here serves: only the members that
// src/myMvcTests calls. Runner.cs beside it runs the tests in Gallio's place.
using System;
using System.Collections.Generic;

namespace Gallio.Framework
{
    public static class TestLog
    {
        public static void WriteLine(string message)
        {
            // This stub prints to the console with a two-space indent, whereas Gallio writes the
            // message to the running test's log.
            Console.WriteLine("  " + message);
        }
    }
}

namespace MbUnit.Framework
{
    public class DescriptionAttribute : Attribute
    {
        /// <summary>
        /// The description is discarded in this stub, whereas MbUnit records it as test metadata.
        /// </summary>
        public DescriptionAttribute(string description) { }
    }

    public class TestFixtureAttribute : Attribute { }
    public class FixtureSetUpAttribute : Attribute { }
    public class TestAttribute : Attribute { }

    public class AssertionException : Exception
    {
        public AssertionException(string message) : base(message) { }
    }

    public static class Assert
    {
        public static void AreEqual<T>(T expected, T actual)
        {
            if (!EqualityComparer<T>.Default.Equals(expected, actual))
                throw new AssertionException("Expected <" + expected + "> but was <" + actual + ">.");
        }

        public static void AreNotEqual<T>(T unexpected, T actual)
        {
            if (EqualityComparer<T>.Default.Equals(unexpected, actual))
                throw new AssertionException("Expected a value other than <" + actual + ">.");
        }

        public static void Contains(string actualValue, string expectedSubstring)
        {
            if (actualValue == null || !actualValue.Contains(expectedSubstring))
                throw new AssertionException("Expected <" + actualValue + "> to contain <" + expectedSubstring + ">.");
        }

        public static void GreaterThan<T>(T left, T right) where T : IComparable<T>
        {
            if (left.CompareTo(right) <= 0)
                throw new AssertionException("Expected <" + left + "> to be greater than <" + right + ">.");
        }
    }
}
