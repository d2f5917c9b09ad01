/*
 * Declares an empty internal class with no members or patches.
 */
using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;
using static UnityEngine.Random;

namespace Valheim_Leylines
{
    internal class RespawnPatch
    {
    }
}
