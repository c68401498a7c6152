using System;

namespace PelleNex
{
    public interface AsyncWorkItem
    {
        void DoWork();
    }

    public class AsynTaskPool
    {
        public AsynTaskPool(int Workers) { }
        public void AddTaskItem(AsyncWorkItem Item) { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
    }
}
