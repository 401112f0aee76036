/*
 * Records in SnapshotMapStore which project folder a connected cloud model belongs to, once per
 * model and folder pair while the connection lasts. Evaluate is called with connection states. It
 * keeps the last recorded pair in _done under a lock and clears it when the connection drops, so
 * reconnecting records the pair again.
 */
using System;
using EvleDor.Core.Ai.Agent.Revit;

namespace EvleDor.Core.Ai.Wizard
{
    // Registra, una sola vez por modelo en la nube y carpeta de proyecto, la
    // relacion entre ambos en el almacen de instantaneas.
    public sealed class CloudSnapshotMapRecorder
    {
        private readonly Func<string> _projectFolder;
        private readonly SnapshotMapStore _store;
        private readonly object _lock = new object();
        /// <summary>
        /// Holds the last recorded model|folder key; empty means nothing has been recorded since
        /// start or since the last disconnect.
        /// </summary>
        private string _done = "";

        public CloudSnapshotMapRecorder(Func<string> projectFolder, SnapshotMapStore store)
        {
            _projectFolder = projectFolder ?? throw new ArgumentNullException(nameof(projectFolder));
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public bool Evaluate(RevitConnectionState state)
        {
            try
            {
                // Sin conexion se olvida lo registrado: al volver se registra de nuevo.
                if (state == null || state.Kind != RevitConnectionKind.Connected)
                {
                    lock (_lock)
                    {
                        _done = "";
                    }

                    return false;
                }

                if (!state.IsCloud || !SnapshotMapStore.IsSafeKey(state.ModelKey))
                {
                    return false;
                }

                string folder = _projectFolder();
                if (string.IsNullOrWhiteSpace(folder))
                {
                    return false;
                }

                // For example, model key M1 with folder C:\P gives M1|C:\P. The same model under
                // another folder records again.
                string key = state.ModelKey + "|" + folder;
                lock (_lock)
                {
                    if (_done == key)
                    {
                        return false;
                    }
                }

                // The store call runs outside the lock. _done is set only when Record reports
                // success, so a failed record is tried again on the next call.
                bool recorded = _store.Record(state.ModelKey, folder);
                if (recorded)
                {
                    lock (_lock)
                    {
                        _done = key;
                    }
                }

                return recorded;
            }
            catch (Exception)
            {
                // Any exception, including one from the folder callback or the store, is reported
                // as not recorded.
                return false;
            }
        }
    }
}
