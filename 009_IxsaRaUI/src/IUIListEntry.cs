using System;

namespace IxsaRa.UI
{
    /// <summary>
    /// One row of a list view. The view hands it its data and listens to it through the three
    /// callbacks, which receive the row and its index.
    /// </summary>
    public interface IUIListEntry<T>
    {
        void Init();
        void SetData(T data);
        T GetData();
        void Select();
        void Deselect();
        void Destroy();
        void AddListeners(Action<IUIListEntry<T>, int> selectListener, Action<IUIListEntry<T>, int> activateListener, Action<IUIListEntry<T>, int> valueChangedListener);
    }
}
