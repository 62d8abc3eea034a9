/*
 * Simulates a grenade that is held and then thrown. Before Throw, Update only measures velocity
 * from frame-to-frame motion, so the throw inherits the hand's speed. After Throw, a stopwatch
 * drives a blink that speeds up, halved gravity, and raycast movement through Move. An impact
 * above speed 6, or two seconds elapsed, calls Explode. The explosion coroutine removes nearby
 * blocks using short random rays over eight frames, then destroys the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(ParticleSystem))]
[RequireComponent(typeof(AudioSource))]
public class Explosive : MonoBehaviour
{
    /// <summary>
    /// Shared by every grenade and built once, on first access through Mesh.
    /// </summary>
    private static Mesh _sMesh;
    public List<AudioClip> ExplosionSounds = new List<AudioClip>();

    private bool _thrown;
    private bool _exploding;

    private MaterialPropertyBlock _propertyBlock;
    private MeshRenderer _meshRenderer;
    private AudioSource _audioSource;
    private Sandbox _sandbox;
    private Vector3 _velocity;
    private Vector3 _lastPos;
    private Stopwatch _timer;

    private static Mesh Mesh { get { return _sMesh ?? (_sMesh = GenerateMesh()); } }

    /// <summary>
    /// Generates a grenade mesh
    /// </summary>
    private static Mesh GenerateMesh()
    {
        // The offset centres the unit box on x and z, with its base at y = 0.
        var meshGen = new MeshGenerator(1, -new Vector3(.5f, 0, .5f));
        var mesh = new Mesh();
        mesh.bounds = new Bounds(Vector3.one * 0.5f, Vector3.one);
        // Builds a one-unit cube. The six numbers are per-face image values in AddBox order: XMin,
        // XMax, YMin, YMax, ZMin, ZMax.
        meshGen.AddBox(Vector3i.Zero, Vector3i.One, 8, 8, 10, 9, 8, 8);
        meshGen.UpdateMesh(mesh);
        return mesh;
    }

    private void Awake()
    {
        _sandbox = FindObjectOfType<Sandbox>();
        _timer = new Stopwatch();
        _meshRenderer = GetComponent<MeshRenderer>();
        _audioSource = GetComponent<AudioSource>();
        GetComponent<MeshFilter>().sharedMesh = Mesh;
        GetComponent<ParticleSystemRenderer>().sharedMaterial.mainTexture = TextureAtlas.Particles;
        _propertyBlock = new MaterialPropertyBlock();
    }

    /// <summary>
    /// Throws the grenade
    /// </summary>
    public void Throw()
    {
        _thrown = true;
        _timer.Start();
    }

    /// <summary>
    /// Moves the grenade, detonating if it collides with something
    /// </summary>
    private void Move(Vector3 delta)
    {
        var ray = new Ray(transform.position, delta);
        Octree.RaycastHit hit;
        if (_sandbox.Raycast(ray, delta.magnitude, out hit))
        {
            transform.position = hit.Position;
            // Slower hits bounce: the velocity is mirrored about the surface normal and halved, so
            // a hit at speed 4 leaves at speed 2.
            if (_velocity.magnitude > 6) Explode();
            else _velocity = Vector3.Reflect(_velocity, hit.Normal) * .5f;
        }
        else
            transform.position += delta;
    }

    /// <summary>
    /// Actually blows up the grenade
    /// </summary>
    private IEnumerator ExplodeCoroutine()
    {
        // This is set before the first yield, so it is already true when StartCoroutine returns.
        // Update then stops moving the grenade and cannot call Explode again.
        _exploding = true;
        GetComponent<MeshRenderer>().enabled = false;
        var particles = GetComponent<ParticleSystem>();
        var explodePos = transform.position;
        _audioSource.Stop();
        if (ExplosionSounds.Count > 0)
        {
            _audioSource.pitch = UnityEngine.Random.Range(0.95f, 1.1f);
            _audioSource.PlayOneShot(ExplosionSounds[UnityEngine.Random.Range(0, ExplosionSounds.Count)]);
            
        }
        particles.emissionRate = 0;
        particles.startSize = 0.125f;
        particles.startSpeed = 1;
        // Runs eight frames of 64 random rays, each 0.25 long. Every ray that reaches a block has
        // that block overwritten with block 0, so only blocks within a quarter unit of the blast
        // point are affected.
        for (var i = 0; i < 8; i++)
        {
            for (var j = 0; j < 64; j++)
            {
                var dir = UnityEngine.Random.onUnitSphere;
                var ray = new Ray(explodePos, dir);
                Octree.RaycastHit hit;
                if (!_sandbox.Raycast(ray, 0.25f, out hit)) continue;
                _sandbox.PlaceBlock(hit.HitBlock, hit.HitBlock + Vector3i.One, 0, true);
            }
            particles.Emit(8);
            yield return null;
        }
        // The object stays alive for two seconds after the last burst before Destroy.
        yield return new WaitForSeconds(2);
        Destroy(gameObject);
    }

    /// <summary>
    /// Explodes the grenade
    /// </summary>
    private void Explode()
    {
        StartCoroutine(ExplodeCoroutine());
    }

    private void Update()
    {
        if (_exploding) return;

        if (!_thrown)
        {
            // Velocity comes from the change in position since the last frame; moving 0.1 in a
            // 0.02 s frame gives 5 units/s.
            _velocity = (transform.position - _lastPos)/Time.deltaTime;
            _lastPos = transform.position;
            return;
        }

        var time = _timer.Elapsed.TotalSeconds;

        // blink = 6t² + 2t, and the parity of its integer part switches the emission on or off.
        // The toggles therefore quicken: the first 0.5 s covers 2.5 units, while 1.5 s to 2 s
        // covers about 11.5.
        var blink = time*2.0 * (time*3.0 + 1.0);
        _propertyBlock.SetColor("_Emission", ((int) blink & 1) == 0 ? Color.black : new Color(0.5f, 0.5f, 0.5f) );
        _meshRenderer.SetPropertyBlock(_propertyBlock);

        if (_timer.Elapsed.TotalSeconds > 2.0f)
        {
            Explode();
            return;
        }

        // Gravity is applied at half strength, 4.905 units/s².
        _velocity.y -= 9.81f*Time.deltaTime*.5f;
        Move(_velocity * Time.deltaTime);
        // Falling below y = -1 removes the grenade without an explosion.
        if (transform.position.y < -1) Destroy(gameObject);
    }
}
