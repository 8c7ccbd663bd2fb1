/*
 * The three ways a countdown label can be laid out: inline and centred, inline and right-aligned,
 * or stacked and centred.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using EffectTimer.Core;
using EffectTimer.Config;
using Object = UnityEngine.Object;
using Vector4 = UnityEngine.Vector4;

namespace EffectTimer.UI
{
    public enum CountdownLabelLayout
    {
        InlineCenter,
        InlineRight,
        StackedCenter
    }
}
