using System;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Attribute for instantiating a method-button in the Inspector
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class InspectorButtonAttribute : PropertyAttribute
{
#pragma warning disable 1591
    /// <summary>
    /// Static and not readonly, so changing it alters the width of buttons created afterwards.
    /// </summary>
    public static float kDefaultButtonWidth = 160;
#pragma warning restore 162

    #region Data Members
    public readonly string MethodName;
    /// <summary>
    /// Each attribute copies the default when it is created, and ButtonWidth can override it per
    /// method.
    /// </summary>
    private float _buttonWidth = kDefaultButtonWidth;
    #endregion

    /// <summary>
    /// Width of the method-button
    /// </summary>
    public float ButtonWidth
    {
        get { return _buttonWidth; }
        set { _buttonWidth = value; }
    }

    /// <param name="MethodName">
    /// The name of the method
    /// </param>
    public InspectorButtonAttribute(string MethodName)
    {
        // Stored as a name only, so it must match the target method's name exactly.
        this.MethodName = MethodName;
    }
}
