// Part of the stand-in for the Rhino host (RhinoCommon): command-line prompts. A running command
// script answers them with its next words; without a word the prompt takes its default.
using System.Globalization;
using Rhino.Commands;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Option = 3,
        Number = 4,
        Point = 8,
        Object = 12,
        String = 13,
    }

    public static class RhinoGet
    {
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber)
            => GetNumber(prompt, acceptNothing, ref outputNumber, double.MinValue, double.MaxValue);

        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
        {
            var word = Prompt.Ask(prompt, outputNumber.ToString(CultureInfo.InvariantCulture));
            if (word == null) return acceptNothing ? Result.Success : Result.Cancel;
            if (!double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || v < lowerLimit || v > upperLimit)
            {
                RhinoApp.WriteLine($"{prompt}: \"{word}\" is not a number from {lowerLimit} to {upperLimit}.");
                return Result.Cancel;
            }
            outputNumber = v;
            return Result.Success;
        }

        public static Result GetInteger(string prompt, bool acceptNothing, ref int outputNumber)
            => GetInteger(prompt, acceptNothing, ref outputNumber, int.MinValue, int.MaxValue);

        public static Result GetInteger(string prompt, bool acceptNothing, ref int outputNumber, int lowerLimit, int upperLimit)
        {
            var word = Prompt.Ask(prompt, outputNumber.ToString(CultureInfo.InvariantCulture));
            if (word == null) return acceptNothing ? Result.Success : Result.Cancel;
            if (!int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) || v < lowerLimit || v > upperLimit)
            {
                RhinoApp.WriteLine($"{prompt}: \"{word}\" is not a whole number from {lowerLimit} to {upperLimit}.");
                return Result.Cancel;
            }
            outputNumber = v;
            return Result.Success;
        }
    }

    /// <summary>Takes the answer to a prompt from the running script.</summary>
    internal static class Prompt
    {
        /// <summary>The script's next word for this prompt; null when there is none (or the word is "Enter").</summary>
        internal static string? Ask(string prompt, string? defaultText)
        {
            var word = ScriptTokens.Next();
            var shown = defaultText == null ? prompt : $"{prompt} <{defaultText}>";
            RhinoApp.WriteLine(word == null ? $"{shown}: (default)" : $"{shown}: {word}");
            if (word == null) return null;
            var trimmed = word.TrimStart('_');
            return string.Equals(trimmed, "Enter", StringComparison.OrdinalIgnoreCase) ? null : word;
        }

        /// <summary>The script's next word without using it up.</summary>
        internal static string? Peek()
        {
            var q = ScriptTokens.Current;
            return q == null || q.Count == 0 ? null : q.Peek();
        }
    }
}
