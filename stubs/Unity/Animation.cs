// Stand-in for UnityEngine (animation): Animator keeping its parameters in a dictionary (the animator's parameters
// are the ones given a value), one base layer while it has a controller, a current state once it has been rebound
// or updated with a controller; RuntimeAnimatorController as a named Object. Nothing is animated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
    }

    public class Animator : Behaviour
    {
        private sealed class Parameter
        {
            internal string Name;
            internal AnimatorControllerParameterType Type;
            internal object Value;
        }

        [NonSerialized] private Dictionary<int, Parameter> _parameters = new Dictionary<int, Parameter>();
        [NonSerialized] private Dictionary<int, float> _layerWeights = new Dictionary<int, float>();
        [NonSerialized] private bool _evaluated;
        private RuntimeAnimatorController _controller;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                if (!ReferenceEquals(_controller, value)) _evaluated = false;
                _controller = value;
            }
        }

        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        /// <summary>
        /// Fixed at one layer with a controller; Unity counts the controller's layers.
        /// </summary>
        public int layerCount => _controller != null ? 1 : 0;

        public AnimatorControllerParameter[] parameters => _parameters.Values
            .Select(p => new AnimatorControllerParameter { name = p.Name, type = p.Type }).ToArray();

        // Unity's hash of a name: CRC-32 of its UTF-8 bytes.
        public static int StringToHash(string name)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                crc ^= b;
                for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public float GetLayerWeight(int layerIndex) => _layerWeights.TryGetValue(layerIndex, out var weight) ? weight : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => _layerWeights[layerIndex] = weight;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => new AnimatorStateInfo { fullPathHash = _evaluated && _controller != null && layerIndex == 0 ? StringToHash("Base Layer." + _controller.name) : 0 };

        // Back to the controller's entry state, parameters at their defaults.
        public void Rebind()
        {
            // All values go to zero or false; Unity restores the defaults set in the controller.
            foreach (var parameter in _parameters.Values) parameter.Value = parameter.Type == AnimatorControllerParameterType.Float ? 0f : parameter.Type == AnimatorControllerParameterType.Int ? (object)0 : false;
            _evaluated = _controller != null;
        }

        public void Update(float deltaTime) => _evaluated |= _controller != null;
        public void SetBool(string name, bool value) => Set(name, StringToHash(name), AnimatorControllerParameterType.Bool, value);
        public void SetBool(int id, bool value) => Set(null, id, AnimatorControllerParameterType.Bool, value);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Get(id) is bool value && value;
        public void SetTrigger(string name) => Set(name, StringToHash(name), AnimatorControllerParameterType.Trigger, true);
        public void ResetTrigger(string name) => Set(name, StringToHash(name), AnimatorControllerParameterType.Trigger, false);

        private void Set(string name, int id, AnimatorControllerParameterType type, object value)
        {
            // A name or id never set before creates a parameter here; Unity only knows the
            // controller's parameters and warns about any other.
            if (!_parameters.TryGetValue(id, out var parameter)) _parameters[id] = parameter = new Parameter { Name = name ?? id.ToString(), Type = type };
            parameter.Value = value;
        }

        private object Get(int id) => _parameters.TryGetValue(id, out var parameter) ? parameter.Value : null;
    }
}
