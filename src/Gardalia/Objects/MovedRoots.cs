/*
 * Records a backup-root move: its direction, the single shallow root involved, and any number of
 * deeper roots added through AddDeepWatch.
 */
using System.Collections;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    public class MovedRoots
    {
        private MoveDirection _direction;
        private IBackupRoot _shallowWatch;
        private ArrayList _deepWatches = new ArrayList();

        public enum MoveDirection
        {
            MovedDeeper,
            MovedShallower
        }

        public MovedRoots(MoveDirection direction, IBackupRoot shallowWatch)
        {
            _direction = direction;
            _shallowWatch = shallowWatch;
        }

        public MoveDirection Direction
        {
            get { return _direction; }
        }

        public IBackupRoot ShallowWatch
        {
            get { return _shallowWatch; }
        }

        public System.Collections.ICollection DeepWatches
        {
            // Exposes the live list as a read-only ICollection, so roots added later through
            // AddDeepWatch show up in it.
            get { return _deepWatches; }
        }

        public void AddDeepWatch(IBackupRoot deepWatch)
        {
            _deepWatches.Add(deepWatch);
        }
    }
}
