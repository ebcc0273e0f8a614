// Game stand-in: value models (int, float, bool) that store a value and raise OnChanged.
using System;

namespace Atomicrops.Core.Models
{
    [Serializable]
    public partial class IntModel
    {
        public int Value;
        public event Action<int> OnChanged;

        public IntModel() { }
        public IntModel(int value) { Value = value; }

        public int Get() => Value;

        public void Set(int value, bool forceEvent = false)
        {
            if (Value == value && !forceEvent) return;
            Value = value;
            OnChanged?.Invoke(value);
        }

        public void Add(int delta) => Set(Value + delta);
    }

    [Serializable]
    public partial class FloatModel
    {
        public float Value;
        public event Action<float> OnChanged;

        public FloatModel() { }
        public FloatModel(float value) { Value = value; }

        public float Get() => Value;

        public void Set(float value)
        {
            if (Value == value) return;
            Value = value;
            OnChanged?.Invoke(value);
        }

        public void Add(float delta) => Set(Value + delta);
    }

    [Serializable]
    public partial class BoolModel
    {
        public bool Value;
        public event Action<bool> OnChanged;

        public BoolModel() { }
        public BoolModel(bool value) { Value = value; }

        public bool Get() => Value;

        public void Set(bool value)
        {
            if (Value == value) return;
            Value = value;
            OnChanged?.Invoke(value);
        }
    }
}
