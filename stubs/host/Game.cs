// Подмена сборки игры Schedule I (Assembly-CSharp): окно диалога, печатающее строку по букве
using System.Runtime.CompilerServices;
using Il2CppTMPro;

namespace Il2CppScheduleOne.UI;

public class DialogueCanvas : UnityEngine.Object
{
    public TextMeshProUGUI dialogueText = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RolloutDialogue(string text)
    {
        dialogueText.text = text;
        for (int i = 1; i <= text.Length; i++) dialogueText.maxVisibleCharacters = i;
    }
}
