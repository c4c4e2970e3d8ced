// Подмена Unity UI (UnityEngine.UI): графика с OnEnable, картинки и старый Text
using System.Runtime.CompilerServices;

namespace UnityEngine.UI;

public class MaskableGraphic : Object
{
    /// <summary>
    /// Set only by OnEnable here; Unity also needs the GameObject to be active.
    /// </summary>
    public bool isActiveAndEnabled { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnEnable() => isActiveAndEnabled = true;
}

public class Image : MaskableGraphic
{
    public Sprite? sprite { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
}

public class RawImage : MaskableGraphic
{
    public Texture? texture;
}

public class Text : MaskableGraphic
{
    public string m_Text = "";
    public string text { get => m_Text; [MethodImpl(MethodImplOptions.NoInlining)] set => m_Text = value; }
}
