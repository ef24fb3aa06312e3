/*
 * Renders a target point into a fixed 960×640 render texture and writes that texture to an image
 * file under a root folder. It uses either its own orthographic studio camera or the borrowed game
 * camera. Render and Save are separate steps, and Still chains them; Save reads whatever the last
 * Render left in the texture. Studio mode builds its own camera and lights limited to layer 31 and
 * briefly overrides fog and ambient light. Every Render puts back the camera and global settings
 * it changed, and Dispose destroys only the objects this instance created.
 */
using System;
using System.IO;
using UnityEngine;

namespace BetterAngling
{
    internal sealed class SquidCapture : IDisposable
    {
        private readonly string _root;
        private readonly Camera _camera;
        private readonly Light _light;
        private readonly Light _fill;
        private readonly RenderTexture _rt;
        private readonly Texture2D _image;
        private readonly bool _studio;
        /// <summary>
        /// Set by StudioLighting; when true, Render also switches the ambient mode to Flat before
        /// applying the _studioAmbient grey.
        /// </summary>
        private bool _flatStudioLight;
        private float _studioAmbient = .35f;

        internal SquidCapture(string root,bool studio,bool frontFill=false)
        {
            _root=root;
            _studio=studio;
            // Non-studio mode reuses the live game camera, so each render must restore its state,
            // and Dispose does not destroy it.
            _camera=studio?new GameObject("Squid verification camera") .AddComponent<Camera>():GameCamera.instance.GetComponent<Camera>();
            if(studio)
            {
                _camera.enabled=false;
                // int.MinValue has only bit 31 set, so this camera sees only objects on layer 31;
                // the studio lights below use the same mask.
                _camera.cullingMask=int.MinValue;
                _camera.clearFlags=CameraClearFlags.SolidColor;
                _camera.backgroundColor=new Color(.075f,.115f,.13f);
                _camera.orthographic=true;
                _camera.nearClipPlane=.1f;
                _camera.farClipPlane=1500f;
            }
            // The 960×640 size matches the 1.5 aspect forced in Render and the rectangle read back
            // in Save.
            _rt=new RenderTexture(960,640,24);
            _rt.Create();
            _image=new Texture2D(960,640,TextureFormat.RGB24,false);
            if(studio)
            {
                _light=new GameObject("Squid studio key").AddComponent<Light>();
                _light.type=LightType.Directional;
                _light.intensity=.95f;
                _light.cullingMask=int.MinValue;
                _light.transform.rotation=Quaternion.Euler(35f,-35f,0f);
            }
            // With front fill, the key light turns 180° in yaw (from -35 to 145), and the extra
            // fill takes the key's old -35 yaw at a lower 15° pitch.
            if(studio && frontFill)
            {
                _light.transform.rotation=Quaternion.Euler(35f,145f,0f);
                _fill=new GameObject("Marine review rear fill").AddComponent<Light>();
                _fill.type=LightType.Directional;
                _fill.intensity=.45f;
                _fill.cullingMask=int.MinValue;
                _fill.transform.rotation=Quaternion.Euler(15f,-35f,0f);
            }
        }

        /// <summary>
        /// Does nothing without a fill light; enabling tilts the fill to -40° pitch and raises its
        /// intensity from .45 to .85, and disabling returns both values.
        /// </summary>
        internal void FillFromBelow(bool enabled)
        {
            if(_fill==null)return;
            _fill.transform.rotation=Quaternion.Euler(enabled?-40f:15f,-35f,0);
            _fill.intensity=enabled?.85f:.45f;
        }

        /// <summary>
        /// Ignored for the game camera; the ambient value is stored and only applied as a grey
        /// colour on the next Render.
        /// </summary>
        internal void StudioLighting(float key,float fill,float ambient)
        {
            if(!_studio)return;
            _light.intensity=key;
            if(_fill!=null)_fill.intensity=fill;
            _studioAmbient=ambient;
            _flatStudioLight=true;
        }

        internal void Render(Vector3 target,Vector3 offset,float size=10f)
        {
            // Each camera property changed below is captured first so the finally block can
            // restore it, even if Camera.Render throws.
            RenderTexture oldTarget=_camera.targetTexture;
            Vector3 oldPosition=_camera.transform.position;
            Quaternion oldRotation=_camera.transform.rotation;
            float oldSize=_camera.orthographicSize;
            float oldAspect=_camera.aspect;
            _camera.targetTexture=_rt;
            _camera.aspect=1.5f;
            _camera.transform.position=target+offset;
            _camera.transform.LookAt(target);
            _camera.orthographicSize=size;
            bool oldFog=RenderSettings.fog;
            Color oldAmbient=RenderSettings.ambientLight;
            UnityEngine.Rendering.AmbientMode oldAmbientMode=RenderSettings.ambientMode;
            // Post effects are only touched for the borrowed game camera; ApplySettings in finally
            // re-applies the game's settings after motion blur and depth of field were switched
            // off for the capture.
            CameraEffects effects=_studio?null:CameraEffects.m_instance;
            try
            {
                if(_studio)
                {
                    RenderSettings.fog=false;
                    if(_flatStudioLight)RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Flat;
                    RenderSettings.ambientLight=new Color(_studioAmbient,_studioAmbient,_studioAmbient);
                }
                else if(effects!=null)
                {
                    effects.SetMotionBlur(false);
                    effects.SetDof(false);
                }
                _camera.Render();
            }
            finally
            {
                if(effects!=null)effects.ApplySettings();
                RenderSettings.fog=oldFog;
                RenderSettings.ambientLight=oldAmbient;
                RenderSettings.ambientMode=oldAmbientMode;
                _camera.targetTexture=oldTarget;
                _camera.transform.SetPositionAndRotation(oldPosition,oldRotation);
                _camera.orthographicSize=oldSize;
                // The studio camera gets its saved aspect back; the game camera is returned to its
                // screen-derived aspect instead.
                if(_studio)_camera.aspect=oldAspect;
                else _camera.ResetAspect();
            }
        }

        internal void Still(string filename,Vector3 target,Vector3 offset,float size=10f)
        {
            Render(target,offset,size);
            Save(filename);
        }

        /// <summary>
        /// ReadPixels copies from whichever texture is active, so _rt is made active here and the
        /// previously active texture is restored afterwards.
        /// </summary>
        internal void Save(string filename)
        {
            RenderTexture old=RenderTexture.active;
            try
            {
                RenderTexture.active=_rt;
                _image.ReadPixels(new Rect(0,0,960,640),0,0);
                _image.Apply();
                string path=Path.Combine(_root,filename);
                // Creates any subfolder named in filename; for example, 'squid-return/000.jpg'
                // creates 'squid-return' under the root.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A .jpg suffix in any letter case selects JPEG at quality 90; every other name is
                // written as PNG bytes, whatever its extension.
                File.WriteAllBytes(path,filename.EndsWith(".jpg",StringComparison.OrdinalIgnoreCase)?_image.EncodeToJPG(90):_image.EncodeToPNG());
            }
            finally
            {
                RenderTexture.active=old;
            }
        }

        /// <summary>
        /// Objects are deactivated before Destroy, which Unity defers to the end of the frame, so
        /// they stop rendering at once.
        /// </summary>
        public void Dispose()
        {
            if(_studio)
            {
                _camera.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_camera.gameObject);
            }
            if(_light!=null)
            {
                _light.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_light.gameObject);
            }
            if(_fill!=null)
            {
                _fill.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_fill.gameObject);
            }
            _rt.Release();
            UnityEngine.Object.Destroy(_rt);
            UnityEngine.Object.Destroy(_image);
        }
    }
}
