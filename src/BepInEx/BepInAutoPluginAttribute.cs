/*
 * Tags a class with an optional id, name and version, and is kept in compiled code only when
 * CodeGeneration is defined.
 */
using System;
using System.Diagnostics;

namespace BepInEx;

[AttributeUsage(validOn: System.AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
[Conditional(conditionString: "CodeGeneration")]
sealed class BepInAutoPluginAttribute(string id = null, string name = null, string version = null)
    : Attribute;
