/*
 * Exposes the IxsaRa.UI.ImageDownloader base under a global name without adding members.
 */
using UnityEngine;


public class ImageDownloader : IxsaRa.UI.ImageDownloader
{
}
