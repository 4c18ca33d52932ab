using TelneMex;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Core;
using IxsaRa.UI;
using UnityEngine.Events;
using TMPro;
using Vuplex;
using IxsaRa.Utility;
using static AnnotationsManager;

/// <summary>
/// Step-by-step panel. Pages, the current page, size and visibility are network properties; title,
/// text and image are the shown page's fields.
/// </summary>
public class UIInstruction : UIAnnotation
{
    private NetworkProperty<bool> visibility;
    
    private NetworkProperty<int> currentPageNumber;
    
    private NetworkProperty<bool> footerVisibility;

    private NetworkProperty<List<InstructionPage>> pages;

    private NetworkProperty<Vector2> size;
    
    public GameObject scrollView;
    public GameObject content;
    public Image image;
    public Button toggleAnnotations;

    private GameObject uiScrollView;
    private GameObject pagesIndexText;

    private LabelAnnotationsManager labelAnnotationsManager;

    public UnityEvent<bool> updatePageEvent = new UnityEvent<bool>();

    protected override void Awake()
    {
        //Define networkProperty Events of this object
        visibility = new TelneMex.NetworkProperty<bool>(ApplyVisibility, true);
        AddProperty("visibility", visibility);
        size = new TelneMex.NetworkProperty<Vector2>(ApplySize);
        AddProperty("size", size);
        footerVisibility = new NetworkProperty<bool>(ApplyFooterVisibility, true);
        AddProperty("footerVisibility", footerVisibility);
        pages = new NetworkProperty<List<InstructionPage>>(ApplyPages);
        AddProperty("pages", pages);

        // Manager fetching for Label Annotations
        labelAnnotationsManager = LabelAnnotationsManager.instance;

        // Get Scrollview and page index text
        uiScrollView = Utility.FindRecursive(this.gameObject, "InstructionScrollView");
        pagesIndexText = Utility.FindRecursive(this.gameObject, "PagesIndexText");

        // Toggle Annotations Visibility
        if (toggleAnnotations != null)
        {
            toggleAnnotations.onClick.AddListener(labelAnnotationsManager.ChangeVisibilityState);
        }

        // Change the Annotations toggle image when the visibility changes
        labelAnnotationsManager.visibilityChange.AddListener(UpdateToggleAnnotationImage);


        // The page number is 1-based and starts at 1; ShowPage gets it minus one as a list index.
        currentPageNumber = new TelneMex.NetworkProperty<int>(ApplyCurrentPageNumber, 1);
        AddProperty("currentPageNumber", currentPageNumber);
        
        // Ensure that image is changed when image path is changed
        image.GetComponentInParent<ImageProperty>().imagePathChanged.AddListener((string path) =>
        {
            RecheckPageImage(path);
        });

        // Rebuild layout when image is loaded
        image.GetComponentInParent<ImageProperty>().imageLoaded.AddListener(() =>
        {
            RebuildLayout();
        });

        //Initilize Annotation
        base.Awake();

        // Get the Manager
        annotationsManager = InstructionsManager.instance;
    }

    // Set all pages
    private void ApplyPages(List<InstructionPage> newPages)
    {
    }

    // Change showing footer
    private void ApplyFooterVisibility(bool visibility)
    {
        IxsaRa.Utility.Utility.FindRecursive(this.gameObject, "Footer").SetActive(visibility);
    }

    // Change and network the footer visibility
    public void SetFooterVisibility(bool visibility)
    {
        TakeOwnership();
        footerVisibility.SetIfChanged(visibility);
    }

    // Return the shown value of footer visibility
    public bool GetFooterVisibility()
    {
        return footerVisibility.Get();
    }

    // Change size of the Canvas
    private void ApplySize(Vector2 size)
    {
        // Width goes to the whole canvas, height only to the scroll view; the index text is kept
        // 30 px narrower than the canvas.
        GetComponent<RectTransform>().sizeDelta = new Vector2(size.x, GetComponent<RectTransform>().rect.height);
        scrollView.GetComponent<RectTransform>().sizeDelta = new Vector2(scrollView.GetComponent<RectTransform>().rect.width, size.y);
        pagesIndexText.GetComponent<LayoutElement>().preferredWidth = size.x-30;
        RebuildLayout(0.5f);
    }

    // Change and network the size of the Canvas
    public void SetSize(Vector2 newSize)
    {
        TakeOwnership();
        size.SetIfChanged(newSize);
    }

    // Get the shown size of the Canvas. e.g. Vector2(300f, 400f)
    public Vector2 GetSize()
    {
        return size.Get();
    }

    // Update the annotations toggle image based on a visibility state change
    private void UpdateToggleAnnotationImage(AnnotationsManager.VisibilityState visibilityState)
    {
        if (toggleAnnotations == null)
        {
            return;
        }
        if (visibilityState == VisibilityState.On)
        {
             // The On and SizeDependent states both show the hide icon, since a click from either
             // will hide the labels.
             toggleAnnotations.GetComponent<UIImageButton>().SetImage("Textures/Icons/noEye");
        }
        else if (visibilityState == VisibilityState.SizeDependent)
        {
            toggleAnnotations.GetComponent<UIImageButton>().SetImage("Textures/Icons/noEye");
        }
        else
        {
            toggleAnnotations.GetComponent<UIImageButton>().SetImage("Textures/Icons/eye");
        }
    }

    // Rebuild layout of Canvas with delay
    public void RebuildLayout(float? time = null)
    {
        StartCoroutine(RebuildLayoutWithWait(time));
    }

    // Coroutine for rebuilding layout of Canvas with wait
    IEnumerator RebuildLayoutWithWait(float? time = null)
    {
        if (time != null)
        {
            yield return new WaitForSeconds((float)time);
        }
        else
        {
            yield return new WaitForEndOfFrame();
        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
        LayoutRebuilder.ForceRebuildLayoutImmediate(scrollView.GetComponent<RectTransform>());
        if(content != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(content.GetComponent<RectTransform>());
        }
    }

    // Special case for network update of page index
    private void ApplyCurrentPageNumber(int currentPage)
    {
        // Every peer updates the displayed page, but only the owner writes the page fields so they
        // are networked once.
        ShowPage(currentPage - 1);

        if (IsOwnedByMe())
        {
            // Sending a fake scroll change makes scroll listeners reset for the new page.
            uiScrollView.GetComponent<ScrollRect>().onValueChanged.Invoke(Vector2.one);
        }

        RebuildLayout();
    }

    // Set new pages to InstoductionPage-List and update the networkProperty
    public void SetPages(List<InstructionPage> pages)
    {
        TakeOwnership();
        this.pages.Set(pages);
    }

    // Set opened Page to 1. page
    public void InstansiatePages(List<InstructionPage> pages)
    {
        SetPages(pages);
        ShowPage(0);
    }

    // Change current page
    private void ShowPage(int index)
    {

        // An index beyond the list is ignored and leaves the current page as shown.
        if(index < pages.Get().Count)
        {
            InstructionPage page = pages.Get()[index];
            if (IsOwnedByMe())
            {
                SetPropertyValueFromString("title", page.title);
                SetPropertyValueFromString("text", page.text);
            }

            if (!string.IsNullOrEmpty(page.imageUrl))
            {
                if (IsOwnedByMe())
                {
                    SetPropertyValueFromString("image", page.imageUrl);
                }
            }
            else
            {
                if (!GetComponent<InstructionEditor>().GetEditMode())
                {
                    if (IsOwnedByMe())
                    {
                        SetPropertyValueFromString("image", page.imageUrl);
                    }
                }
                else
                {
                    if (IsOwnedByMe())
                    {
                        SetPropertyValueFromString("image", page.imageUrl);
                    }
                }
            }

            UpdatePageText();

            updatePageEvent.Invoke(true);
        }
    }

    // Go to next page
    public void NextPage()
    {
        TakeOwnership();
        // Paging wraps: from the last page forward goes to 1, and from page 1 back goes to the
        // last.
        if (currentPageNumber.Get() == pages.Get().Count)
        {
            currentPageNumber.SetIfChanged(1);
        }
        else
        {
            currentPageNumber.SetIfChanged(currentPageNumber.Get() + 1);
        }
    }

    // Go to previous page
    public void PrevPage()
    {
        TakeOwnership();
        if (currentPageNumber.Get() == 1)
        {
            currentPageNumber.SetIfChanged(pages.Get().Count);
        }
        else
        {
            currentPageNumber.SetIfChanged(currentPageNumber.Get() - 1);
        }
    }

    // Update the page index text
    public void UpdatePageText()
    {
        // Shows e.g. "Schritt 2 von 5" for page 2 of 5 pages.
        SetPropertyValueFromString("pageIndex", "Schritt " + currentPageNumber.Get() + " von " + pages.Get().Count);
    }

    // Return local pages
    public List<InstructionPage> GetPages()
    {
        return pages.Get();
    }

    // Check if image should be empty or change to placeholder if in edit mode
    public void RecheckPageImage(string newAssetPath)
    {
        // Check empty to show placeholder image in edit mode
        if (string.IsNullOrEmpty(newAssetPath) && GetComponent<InstructionEditor>().GetEditMode())
        {
            Sprite sp = Resources.Load<Sprite>("Textures/Icons/ImagePlaceholder");
            image.gameObject.SetActive(true);
            image.sprite = sp;
        }
    }

    // Return local page index number
    public string GetPageIndexText()
    {
        return GetPropertyValueAsString("pageIndex");
    }

    // Save new created page to json-file
    public void CreateNewPage()
    {
        InstructionPage newPage = new InstructionPage();

        List<InstructionPage> currentPages = pages.Get();
        int position = currentPageNumber.Get();
        // Inserting at the 1-based current number puts the new page right after the current one,
        // e.g. on page 2 it becomes list index 2, which is page 3.
        currentPages.Insert(position, newPage);
        SetPages(currentPages);

        // Set new page as current one
        if (IsOwnedByMe())
        {
            currentPageNumber.Set(currentPageNumber.Get()+1);
        }
        InstructionsManager.instance.UpdateAnnotationJson(annotationID.Get());
    }

    // Delete current page and remove it from json-file
    public void DeletePage()
    {
        List<InstructionPage> currentPages = pages.Get();
        // The last page can never be deleted, so the list is never empty.
        if (currentPages.Count > 1)
        {
            InstructionPage deletedPage = currentPages[currentPageNumber.Get() - 1];
            currentPages.RemoveAt(currentPageNumber.Get() - 1);
            SetPages(currentPages);
            if (IsOwnedByMe())
            {
                // Deleting the last page moves to page 1. Otherwise the same number is set again,
                // now the next page, so it is shown again.
                if (currentPageNumber.Get() > pages.Get().Count)
                {
                    currentPageNumber.Set(1);
                }
                else
                {
                    currentPageNumber.Set(currentPageNumber.Get());
                }
            }
            InstructionsManager.instance.DeletePageJson(deletedPage, annotationID.Get());
        }
    }

    // Update Page Json entry
    public void UpdatePageJson()
    {
        // Takes the live title, text and image into the current page before saving it to the
        // manager and the network.
        InstructionPage currentPage = pages.Get()[currentPageNumber.Get() - 1];
        currentPage.text = GetPropertyValueAsString("text");
        currentPage.title = GetPropertyValueAsString("title");
        currentPage.imageUrl = GetPropertyValueAsString("image");
        InstructionsManager.instance.UpdatePageJson(currentPage, annotationID.Get());

        // Update the current page
        List<InstructionPage> updatedPages = pages.Get();
        updatedPages[currentPageNumber.Get() - 1] = currentPage;
        SetPages(updatedPages);
    }

    // Change visibility of Canvas recognising nRemote readiness
    private void ApplyVisibility(bool flag)
    {
        // Before the remote side is ready the visibility is queued on the ready event so it is not
        // lost.
        if (isReady)
        {
            gameObject.GetComponent<Canvas>().enabled = flag;
        }
        else
        {
            ready.AddListener(() => { gameObject.GetComponent<Canvas>().enabled = flag; });
        }
    }

    // Set and Network change of Canvas visibility
    public void SetVisibility(bool flag)
    {
        TakeOwnership();
        visibility.Set(flag);
    }

    // Apply Annotation ID
    protected override void ApplyAnnotationID(int id)
    {
        base.ApplyAnnotationID(id);
        if (GetComponent<DragHandle>())
        {
            GetComponent<DragHandle>().networkName = "UIInstructionAnnotation" + id;
            GetComponent<DragHandle>().enabled = true;
        }
        name = "UIInstructionAnnotation" + id;

        // Update Annotation Json when InstructionPlane is dragged
        GetComponent<IxsaRaRayInteractable>().draggingStartStopEvent.AddListener((flag) =>
        {
            if (!flag)
            {
                // The layout json is saved only when the drag ends, not on every move.
                InstructionsManager.instance.UpdateAnnotationJson(id);
            }
        });

        // Register when Annotation is recived from another source e.g. ActiveANs.json
        if (!IsOwnedByMe())
        {
            InstructionsManager.instance.RegisterNewAnnotation(this.gameObject);
        }
    }
}
