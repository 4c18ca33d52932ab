/*
 * A list view specialised for POI entries that adds nothing to its base.
 */
using IxsaRa.POI;
using IxsaRa.UI;


public class POIListView : UIListView<POI>
{
}
