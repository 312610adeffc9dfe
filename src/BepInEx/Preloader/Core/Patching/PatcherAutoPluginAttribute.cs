/*
 * Tags a single class, not inherited by subclasses, with an optional id, name and version; uses
 * are dropped unless CodeGeneration is defined.
 */
using System;
using System.Diagnostics;

namespace BepInEx.Preloader.Core.Patching;

[AttributeUsage(validOn: System.AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
[Conditional(conditionString: "CodeGeneration")]
sealed class PatcherAutoPluginAttribute(string id = null, string name = null, string version = null)
    : Attribute;
