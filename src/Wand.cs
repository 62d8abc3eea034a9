/*
 * Turns a tracked VR controller into a block-editing tool for the sandbox. Each frame, Update maps
 * a point ahead of the controller into sandbox block cells and reads the touchpad, menu, trigger
 * and grip buttons. It then routes to the start, while and stop handlers for dragging and
 * touching. The trigger places the current block and the grip removes, and _dragging and _removing
 * persist across frames. Four modes set how a drag acts: single cells, a box committed on release,
 * repeated raycast hits, or a held explosive thrown on release.
 */
using System;
using System.Linq;
using System.Diagnostics;
using UnityEngine;

[RequireComponent(typeof(SteamVR_TrackedObject))]
public class Wand : MonoBehaviour
{
    /// <summary>
    /// Cycled in declaration order by the menu button; Update's modulo 4 and its color table both
    /// rely on exactly these four members in this order.
    /// </summary>
    private enum Mode
    {
        Draw,
        DragBox,
        Raycast,
        Explosive
    }
    
    private SteamVR_TrackedObject _trackedObject;
    private SteamVR_Controller.Device _controller;
    private MeshRenderer _controllerRenderer;
    private Sandbox _sandbox;
    private MeshRenderer _preview;
    private Crosshair _crosshair;
    private Mode _curMode;
    /// <summary>
    /// Index into Block's table. The touchpad keeps it between 1 and count minus 1, and 0 is what
    /// removal places.
    /// </summary>
    private int _curBlock = 1;
    private Vector3i _dragStart;
    private Vector3i _lastDragPos;
    private bool _dragging;
    private bool _removing;
    private float _lastTouchAngle;
    private bool _touching;
    private Explosive _heldExplosive;
    private readonly Stopwatch _rumbleTimer = new Stopwatch();

    /// <summary>
    /// Returns null while the tracked object has no valid index; otherwise the device is cached on
    /// first use.
    /// </summary>
    private SteamVR_Controller.Device Controller
    {
        get
        {
            if (!_trackedObject.isValid)
                return null;
            return _controller ?? (_controller = SteamVR_Controller.Input((int)_trackedObject.index));
        }
    }

    private void Awake()
    {
        _trackedObject = GetComponent<SteamVR_TrackedObject>();
        _controllerRenderer = GetComponent<MeshRenderer>();
        _sandbox = FindObjectOfType<Sandbox>();
        _curBlock = Block.Get("plank").Index;
        _preview = _sandbox.CreatePreview();
        _crosshair = _sandbox.CreateCrosshair();
        _crosshair.LineStart = transform;
        _controllerRenderer.material = _sandbox.ControllerMaterial;
    }

    private void ControllerPulse(ushort msec)
    {
        Controller.TriggerHapticPulse(msec, Valve.VR.EVRButtonId.k_EButton_SteamVR_Touchpad);
    }

    private void DropExplosive()
    {
        if (_heldExplosive == null)
            return;
        _heldExplosive.Throw();
        _heldExplosive = null;
    }

    /// <summary>
    /// Any explosive still held is thrown first, so at most one is held. DragBox and Explosive get
    /// an immediate first update so the preview or held object appears on the press frame.
    /// </summary>
    private void StartDragging(Vector3i pos)
    {
        _dragStart = pos;
        _dragging = true;
        DropExplosive();
        
        if (_curMode == Mode.Explosive)
        {
            _heldExplosive = Instantiate(_sandbox.ExplosivePrefab).GetComponent<Explosive>();
            _rumbleTimer.Reset();
            _rumbleTimer.Start();
        }
        if (_curMode == Mode.DragBox || _heldExplosive != null)
            WhileDragging(pos);
    }

    /// <summary>
    /// Gives a half-open cell range [min, max). Outside DragBox it is the single cell at pos. In
    /// DragBox it spans both corners, e.g. start (2,0,5) and pos (0,3,5) give min (0,0,5), max
    /// (3,4,6).
    /// </summary>
    private void FindDragBounds(Vector3i pos, out Vector3i min, out Vector3i max)
    {
        if (_curMode != Mode.DragBox)
        {
            min = pos;
            max = pos + Vector3i.One;
            return;
        }
        min = new Vector3i(Math.Min(pos.X, _dragStart.X), Math.Min(pos.Y, _dragStart.Y), Math.Min(pos.Z, _dragStart.Z));
        max = new Vector3i(Math.Max(pos.X, _dragStart.X), Math.Max(pos.Y, _dragStart.Y), Math.Max(pos.Z, _dragStart.Z)) + Vector3i.One;
    }

    private void WhileDragging(Vector3i pos)
    {
        if (!_dragging)
            return;
        if (_curMode == Mode.Explosive)
        {
            // Keeps the explosive 0.125 units ahead of the controller and pulses at most every
            // 0.05 s while it is held.
            _heldExplosive.transform.position = transform.position + transform.forward * 0.125f;
            if (_rumbleTimer.Elapsed.TotalSeconds > 0.05)
            {
                ControllerPulse(500);
                _rumbleTimer.Reset();
                _rumbleTimer.Start();
            }
            return;
        }
        Vector3i min, max;
        // Computed before the loop so the preview still has bounds when the first raycast misses.
        FindDragBounds(pos, out min, out max);
        var placed = false;
        // In Raycast removal, the loop removes whatever the ray hits within 2 units and recasts
        // until it misses, so one frame can clear a line of blocks; placed limits the pulse to one
        // per frame.
        do
        {
            if (_curMode == Mode.Raycast)
            {
                var ray = new Ray(transform.position, transform.forward);
                Octree.RaycastHit hit;
                if (!_sandbox.Raycast(ray, 2.0f, out hit))
                    break;
                pos = hit.HitBlock;
            }
            FindDragBounds(pos, out min, out max);
            if (_curMode != Mode.DragBox)
            {
                if (_sandbox.PlaceBlock(min, max, _removing ? 0 : _curBlock, true) && !placed)
                {
                    ControllerPulse((ushort)(_curMode == Mode.Raycast ? 250 : 1000));
                    placed = true;
                }
            }
            else if (!pos.Equals(_lastDragPos))
            {
                ControllerPulse(250);
                _lastDragPos = pos;
            }
        } while (_curMode == Mode.Raycast && _removing);
        // With Level 4 there are 16 blocks per sandbox unit, so blockToWorld is 0.0625. The
        // preview is centred on the range and padded by 0.125 of a block.
        float blockToWorld = 1.0f / (1 << _sandbox.Level);
        _preview.transform.localPosition = ((max + min) * 0.5f) * blockToWorld;
        _preview.transform.localScale = ((max - min) * 1.0f + Vector3.one * 0.125f) * blockToWorld;
    }

    private void WhileNotDragging(Vector3i pos)
    {
        float blockToWorld = 1.0f / (1 << _sandbox.Level);
        _preview.transform.localPosition = (pos * 1.0f + Vector3.one * 0.5f) * blockToWorld;
        _preview.transform.localScale = (Vector3.one * 1.125f) * blockToWorld;
    }

    /// <summary>
    /// Only DragBox commits here, filling the whole box at release; the other modes already edited
    /// while dragging.
    /// </summary>
    private void StopDragging(Vector3i pos)
    {
        if (!_dragging)
            return;

        _dragging = false;
        DropExplosive();
        
        Vector3i min, max;
        FindDragBounds(pos, out min, out max);
        if (_curMode == Mode.DragBox)
        {
            if (_sandbox.PlaceBlock(min, max, _removing ? 0 : _curBlock, true))
            {
                ControllerPulse(1000);
            }
        }
    }

    private void StartTouching(Vector2 axis)
    {
        _touching = true;
        _lastTouchAngle = Mathf.Atan2(axis.y, axis.x) * Mathf.Rad2Deg;
    }

    private void WhileTouching(Vector2 axis)
    {
        if (!_touching)
            return;
        var curAngle = Mathf.Atan2(axis.y, axis.x) * Mathf.Rad2Deg;
        // DeltaAngle wraps into -180..180, so crossing the ±180 seam of Atan2 is not read as a
        // near-full turn.
        var deltaAngle = Mathf.DeltaAngle(_lastTouchAngle, curAngle);
        if (Mathf.Abs(deltaAngle) < 45.0f)
            return;
        // Actual touch detection is flaky, so we just suppress input after accepting it

        int blockCount = Block.GetAll().Length;
        // Counterclockwise steps forward and clockwise steps back, skipping index 0. With 5
        // blocks, 4 goes to 1 forward, and 1 goes to 4 backward via (1+2)%4+1.
        if (deltaAngle > 0.0f)
        {
            _curBlock = (_curBlock % (blockCount - 1)) + 1;
        }
        else
        {
            _curBlock = (_curBlock + blockCount - 3) % (blockCount - 1) + 1;
        }
            
        ControllerPulse(250);
        // Only an accepted step moves the reference angle, so each further 45 degrees yields one
        // more step.
        _lastTouchAngle = curAngle;
    }

    private void StopTouching()
    {
        _touching = false;
    }

    private void Update()
    {
        if (_sandbox == null || Controller == null)
            return;
        
        // Raycast mode aims 2 units ahead to match its ray length; the other modes use a point
        // just past the tip.
        var localCursorPos = _sandbox.transform.InverseTransformPoint(transform.position + transform.forward * (_curMode == Mode.Raycast ? 2.0f : 0.0625f));
        var scale = 1 << _sandbox.Level;
        if (_crosshair != null)
        {
            _crosshair.transform.position = _sandbox.transform.TransformPoint(localCursorPos);
        }
        var pos = new Vector3i(
            Mathf.FloorToInt(localCursorPos.x * scale),
            Mathf.FloorToInt(localCursorPos.y * scale),
            Mathf.FloorToInt(localCursorPos.z * scale));

        var device = SteamVR_Controller.Input((int)Controller.index);

        if (device.GetTouchDown(Valve.VR.EVRButtonId.k_EButton_Axis0))
        {
            StartTouching(device.GetAxis(Valve.VR.EVRButtonId.k_EButton_Axis0));
        }
        else if (device.GetTouch(Valve.VR.EVRButtonId.k_EButton_Axis0))
        {
            WhileTouching(device.GetAxis(Valve.VR.EVRButtonId.k_EButton_Axis0));
        }
        else
        {
            StopTouching();
        }

        var changeMode = device.GetPressDown(Valve.VR.EVRButtonId.k_EButton_ApplicationMenu);
        if (changeMode)
        {
            _curMode = (Mode)(((int)_curMode + 1) % 4);
        }
        var start = device.GetHairTriggerDown();
        var stop = device.GetHairTriggerUp();
        
        var altStart = device.GetPressDown(Valve.VR.EVRButtonId.k_EButton_Grip);
        var altStop = device.GetPressUp(Valve.VR.EVRButtonId.k_EButton_Grip);

        // Indexed by mode: white Draw, green DragBox, blue Raycast, red Explosive.
        var colors = new[] { new Color(1, 1, 1, 0.25f), new Color(0, 1, 0, 0.25f), new Color(0, 0, 1, 0.25f), new Color(1, 0, 0, 0.25f) };
        _preview.material.SetFloat("_Value", (_removing ? 255.0f : Block.Get(_curBlock).GetFaceIndex(Octree.Face.YMax)) / 256.0f);
        _preview.enabled = _curMode != Mode.Explosive;
        _controllerRenderer.material.color = colors[(int)_curMode];

        // A drag ends only when the button that began it is released, or on a mode change. By then
        // _curMode has already advanced, so StopDragging sees the new mode.
        if ((stop && !_removing) || (altStop && _removing) || changeMode)
        {
            StopDragging(pos);
            _removing = false;
        }
        else if ((start || altStart) && !_dragging)
        {
            // A grip press selects removal, and if both buttons go down together, grip wins.
            _removing = altStart;
            StartDragging(pos);
        }
        else if (_dragging)
        {
            WhileDragging(pos);
        }
        else
        {
            WhileNotDragging(pos);
        }
    }

    /// <summary>
    /// Destroys the preview and crosshair that Sandbox created for this wand in Awake.
    /// </summary>
    private void OnDestroy()
    {
        Destroy(_crosshair.gameObject);
        Destroy(_preview.gameObject);
        _crosshair = null;
        _preview = null;
    }
}
