namespace AlbeDor.Runtime
{
    // 选择集设置 (拾取框大小，夹点大小，像素)
    public class SelectionSettings
    {
        /// <summary>
        /// Raises the change event on every set, with old then new value, even if equal.
        /// </summary>
        public int PickBoxSize
        {
            get => pickBoxSize;
            set
            {
                var tmp = pickBoxSize;
                pickBoxSize = value;
                PickBoxSizeChangedEvent?.Invoke(tmp, pickBoxSize);
            }
        }
        public static event System.Action<int, int> PickBoxSizeChangedEvent;
        private int pickBoxSize = 10;

        public int GripSize
        {
            get => gripSize;
            set
            {
                var tmp = gripSize;
                gripSize = value;
                GripSizeChangedEvent?.Invoke(tmp, gripSize);
            }
        }
        public static event System.Action<int, int> GripSizeChangedEvent;
        private int gripSize = 5;
    }
}
