/*
 * Turns the marker toward whichever camera is rendering it. When LineStart is set, it also draws a
 * line from LineStart to the marker; otherwise the line is hidden.
 */
using UnityEngine;

public class Crosshair : MonoBehaviour
{
    public LineRenderer LineRenderer;
    public Transform LineStart;

    private void OnWillRenderObject()
    {
        if (LineStart == null)
            LineRenderer.enabled = false;
        else
        {
            LineRenderer.enabled = true;
            LineRenderer.SetPosition(0, LineStart.position);
            LineRenderer.SetPosition(1, transform.position);
        }

        var cam = Camera.current;
        var camTrans = cam.transform;
        // The offset points from the camera to the marker, so the marker's forward axis points
        // away from the viewer.
        var offset = transform.position - camTrans.position;
        transform.rotation = Quaternion.LookRotation(offset, camTrans.up);
    }
}
