/*
 * Closes the generic list view over rows of string lists.
 */
using System.Collections.Generic;
using IxsaRa.UI;

public class StringListUIListView : UIListView<List<string>>
{

}
