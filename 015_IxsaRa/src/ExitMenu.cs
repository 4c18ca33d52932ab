/*
 * Shows and hides an exit confirmation panel. The escape action toggles it on each frame it is
 * pressed, and the cancel button hides it. The quit button asks the application manager to quit,
 * but only while the panel is shown. Awake finds children by name, so the hierarchy must contain
 * Panel, QuitButton and CancelButton. When a menu manager exists, its style is applied once at
 * Start and again on every later style change.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.InputSystem;

using IxsaRa.Utility;
using IxsaRa.OldUI;

using IxsaRa.Core;

public class ExitMenu : MonoBehaviour
{
    GameObject panelGO;
    Button quitButton;
    Button cancelButton;
    /// <summary>
    /// Mirrors whether panelGO is active. Enable is the only writer, which keeps the two in step.
    /// </summary>
    bool enableFlag = false;

    MenuStyle menuStyle;
    private InputAction escapeKeyIA;


    private void Awake()
    {
        escapeKeyIA = IxsaRa.Core.ApplicationManager.instance.ixsaraIA.FindAction("EscapeKey");

        panelGO = IxsaRa.Utility.Utility.FindRecursive(gameObject, "Panel");
        quitButton = IxsaRa.Utility.Utility.FindRecursive(gameObject, "QuitButton").GetComponent<Button>();
        cancelButton = IxsaRa.Utility.Utility.FindRecursive(gameObject, "CancelButton").GetComponent<Button>();

        quitButton.onClick.AddListener(QuitApplication);
        cancelButton.onClick.AddListener(() =>
        {
            Enable(false);
        });
    }

    void Start()
    {
        if (MenuManager.instance != null)
        {
            ApplyMenuStyle(MenuManager.instance.GetActiveMenuStyle());
            MenuManager.instance.activeMenuStyleChanged.AddListener(ApplyMenuStyle);
        }
        // Starts hidden no matter how the panel was saved in the scene.
        Enable(false);
    }

    // Update is called once per frame
    void Update()
    {
        if (escapeKeyIA.WasPressedThisFrame())
        {
            Enable(!enableFlag);
        }
    }

    void Enable(bool flag)
    {
        enableFlag = flag;
        panelGO.SetActive(enableFlag);
    }
    void QuitApplication()
    {
        // Ignores quit clicks while the panel is hidden.
        if (!enableFlag) { return; }
        ApplicationManager.instance.QuitApplication();
    }

    private void ApplyMenuStyle(MenuStyle style)
    {
        menuStyle = style;
        // Requires an Image component on the panel object.
        panelGO.GetComponent<Image>().color = menuStyle.backgroundColor;

        TMP_Text[] childTMP_Texts = GetComponentsInChildren<TMP_Text>();
        foreach (TMP_Text element in childTMP_Texts)
        {
            element.font = menuStyle.font;
            element.color = menuStyle.itemFontColor;
        }

        Button[] childButtons = GetComponentsInChildren<Button>();
        foreach (Button element in childButtons)
        {
            ColorBlock newCB = element.colors;
            newCB.normalColor = menuStyle.itemNormalColor;
            newCB.highlightedColor = menuStyle.itemHighlightedColor;
            newCB.pressedColor = menuStyle.itemPressedColor;
            newCB.disabledColor = menuStyle.itemDisabledColor;
            element.colors = newCB;
        }
    }
}
