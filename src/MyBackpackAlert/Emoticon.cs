/*
 * Supplies a fixed string and a randomly chosen text face from a list of eleven.
 */
using System;
using UnityEngine;
using Random = System.Random;

namespace MyBackpackAlert;

internal class Emoticon
{
    public static readonly string dagger = "  o-{===フ  ";


    private static readonly string[] face = new[]
    {
        "(˶ᵔ ᵕ ᵔ˶)",
        "(˵ •̀ ᴗ - ˵ )",
        "(ᵕ • ᴗ •)",
        "(*ˋᗣˊ)",
        "(˶°ㅁ°)!!",
        "(  •̀_•́)",
        "(づ ᴗ _ᴗ)づ",
        "(,,•᷄﹏\u200E•᷅,,)",
        "(ᵕó_ò)",
        "(•́ ᴖ •̀)",
        "ヾ(  ╹◡╹)ﾉ"
    };

    private static readonly Random random = new();
    public static string GetFace()
    {
        // Next(face.Length) returns 0 through 10, so every face can be picked.
        return face[random.Next(face.Length)];
    }
}
