/*
 * Lists the numeric edit codes EditCode applies, and each Description shows a sample of that
 * code's output. EditCode.GetEditCodeEnumFromChar maps an edit-code character to a member, and
 * EditCode.ApplyEditCode chooses the separators, sign style and zero handling from the member.
 */
using System.ComponentModel;

namespace CYRIVO.Common
{
    /// <summary>
    /// Edit codes that can be applied to numeric values.
    /// </summary>
    public enum EditCodes
    {
        /// <summary>
        /// None has no character in GetEditCodeEnumFromChar, which throws ArgumentException for any
        /// character it does not map.
        /// </summary>
        [Description("None")]
        None = 0,
        [Description("(1)  12,345.67   .00")]
        One = 1,
        [Description("(2)  12,345.67      ")]
        Two = 2,
        [Description("(3)   12345.67   .00")]
        Three = 3,
        [Description("(4)   12345.67      ")]
        Four = 4,
        /// <summary>
        /// A through D append CR to a negative value; for a non-negative value
        /// AddBlanksToNonNegativeValues appends two spaces instead, so the width stays the same.
        /// </summary>
        [Description("(A)  12,345.67CR .00")]
        A = 5,
        [Description("(B)  12,345.67CR    ")]
        B = 6,
        [Description("(C)   12345.67CR .00")]
        C = 7,
        [Description("(D)   12345.67CR    ")]
        D = 8,
        [Description("(J)  12,345.67-  .00")]
        J = 9,
        [Description("(K)  12,345.67-     ")]
        K = 10,
        [Description("(L)   12345.67-  .00")]
        L = 11,
        [Description("(M)   12345.67-     ")]
        M = 12,
        [Description("(N) -12,345.67   .00")]
        N = 13,
        [Description("(0) -12,345.67      ")]
        O = 14,
        [Description("(P)  -12345.67   .00")]
        P = 15,
        [Description("(Q)  -12345.67      ")]
        Q = 16,
        /// <summary>
        /// W accepts only lengths 5 to 8 and Y only lengths 3 to 9; any other length throws
        /// ArgumentException.
        /// </summary>
        [Description("(W)  1234/567       ")]
        W = 17,
        [Description("(X)  123456F        ")]
        X = 18,
        [Description("(Y)  123/45/67      ")]
        Y = 19,
        [Description("(Z)   1234567       ")]
        Z = 20,
    }
}
