using System.Collections.Generic;

namespace Framework
{
    /// <summary>Controles de UI que o RemoveUIAllListeners sabe limpar.</summary>
    public enum UGUIComponentKind
    {
        Button,
        Dropdown,
        InputField,
        MaskableGraphic,
        Scrollbar,
        ScrollRect,
        Slider,
        Toggle,
    }

    /// <summary>Um UnityEvent visto pela limpeza de ouvintes.</summary>
    public interface IUnityEventBase
    {
        void RemoveAllListeners();
        void PrepareInvoke();
    }

    /// <summary>Um controle de UI: o tipo e os eventos pelo nome do campo.</summary>
    public interface IUIBehaviourView
    {
        UGUIComponentKind kind { get; }
        IUnityEventBase GetEvent(string fieldName);
        void ClearOnValidateInput();
    }

    /// <summary>A raiz de uma janela de UI.</summary>
    public interface IUIRoot
    {
        bool alive { get; }
        void GetComponentsInChildren(bool includeInactive, List<IUIBehaviourView> results);
    }
}
