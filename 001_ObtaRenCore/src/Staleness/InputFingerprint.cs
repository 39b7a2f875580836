using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ObtaRen.Core.Staleness
{
    /// <summary>
    /// Builds a deterministic fingerprint of an analysis's inputs (the **A5** staleness contract): the SHA-256 hex of
    /// the inputs such that any change to them changes the fingerprint. A section stores it at Analyze and recomputes
    /// it at Export/Save (§13.6), flagging a stale result rather than discarding it.
    /// </summary>
    /// <remarks>
    /// The fingerprint covers <b>inputs only</b>, never the computed result. Numbers are canonicalised with the
    /// round-trip ("R") format, so the fingerprint is stable across cultures and only a genuine value change changes it.
    /// Use <see cref="Section"/> to open a labelled group of inputs. Every token is length-prefixed, so adjacent
    /// values cannot run together into an identical byte stream.
    /// </remarks>
    public sealed class InputFingerprint
    {
        /// <summary>
        /// This holds the length-prefixed token stream. It only ever grows, so the order of calls
        /// is part of the fingerprint.
        /// </summary>
        private readonly StringBuilder _buffer = new StringBuilder();

        /// <summary>The sentinel for a section that has no computed result (its fingerprint inputs do not exist yet).</summary>
        public static string None => string.Empty;

        /// <summary>Opens a labelled group of inputs. Call once per section or per distinct parameter set.</summary>
        public InputFingerprint Section(string label) => Token("§" + label);

        /// <summary>Adds a labelled string input.</summary>
        public InputFingerprint Add(string label, string? value) => Token(label).Token(value ?? "\0null");

        /// <summary>Adds a labelled Boolean input.</summary>
        public InputFingerprint Add(string label, bool value) => Token(label).Token(value ? "1" : "0");

        /// <summary>Adds a labelled 32-bit integer input.</summary>
        public InputFingerprint Add(string label, int value) => Token(label).Token(value.ToString(CultureInfo.InvariantCulture));

        /// <summary>Adds a labelled double input (canonical, culture-invariant; NaN/±Inf are tokenised, never thrown).</summary>
        public InputFingerprint Add(string label, double value) => Token(label).Token(Canonical(value));

        /// <summary>Adds a labelled double? input (a null is canonical and distinct from every double value).</summary>
        public InputFingerprint Add(string label, double? value) => value is null ? Token(label).Token("\0null") : Add(label, value.Value);

        /// <summary>
        /// Adds a labelled enum input, using the enum member's name.
        /// </summary>
        public InputFingerprint Add<T>(string label, T value) where T : struct, Enum => Token(label).Token(value.ToString());

        /// <summary>Adds a labelled double collection (its length is included, so an empty and a null collection are distinct).</summary>
        public InputFingerprint AddValues(string label, IEnumerable<double>? values)
        {
            Token(label);
            if (values is null)
            {
                return Token("\0null");
            }

            var count = 0;
            foreach (var value in values)
            {
                Token(Canonical(value));
                count++;
            }

            // The count comes after the values, so it is known without buffering the sequence. For
            // example, an empty sequence yields only "2:#0;".
            return Token("#" + count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Adds a labelled text collection (its length is included, so an empty and a null collection are distinct).</summary>
        public InputFingerprint AddTexts(string label, IEnumerable<string?>? values)
        {
            Token(label);
            if (values is null)
            {
                return Token("\0null");
            }

            var count = 0;
            foreach (var value in values)
            {
                Token(value ?? "\0null");
                count++;
            }

            return Token("#" + count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Adds a matrix's contents in a rectangular layout (rows, columns, then each value), so the same numbers at a
        /// different shape are distinct. A null matrix is tokenised as null.
        /// </summary>
        public InputFingerprint AddMatrix(string label, double[,]? matrix)
        {
            Token(label);
            if (matrix is null)
            {
                return Token("\0null");
            }

            var rows = matrix.GetLength(0);
            var cols = matrix.GetLength(1);
            // Both dimensions are written first. Without them, a 2×3 and a 3×2 matrix of the same
            // values would hash the same.
            Token(rows.ToString(CultureInfo.InvariantCulture));
            Token(cols.ToString(CultureInfo.InvariantCulture));
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                {
                    Token(Canonical(matrix[r, c]));
                }
            }

            return this;
        }

        /// <summary>The lower-case SHA-256 hex of the fed inputs.</summary>
        public string ToHash()
        {
            // Hashing UTF-8 makes the fingerprint independent of the platform's string encoding.
            var bytes = Encoding.UTF8.GetBytes(_buffer.ToString());
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }

        /// <summary>
        /// The round-trip ("R") canonical form of a double. <c>-0.0</c> and <c>0.0</c> are the same input and must
        /// hash alike; NaN and ±Infinity are tokenised as fixed strings, never thrown, so a malformed grid keeps a
        /// deterministic fingerprint.
        /// </summary>
        private static string Canonical(double value)
        {
            if (double.IsNaN(value))
            {
                return "\0nan";
            }

            if (double.IsPositiveInfinity(value))
            {
                return "\0inf";
            }

            if (double.IsNegativeInfinity(value))
            {
                return "\0-inf";
            }

            // Round-trip "R" renders +0.0 as "0" but -0.0 as "-0", so normalise the sign of a zero before rendering.
            return value == 0d ? "0" : value.ToString("R", CultureInfo.InvariantCulture);
        }

        private InputFingerprint Token(string text)
        {
            // A length prefix plus the value keeps every token unambiguous (no separator character can collide with value content).
            _buffer.Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text).Append(';');
            return this;
        }
    }
}
