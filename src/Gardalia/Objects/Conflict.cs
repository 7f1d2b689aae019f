namespace Gardalia.Objects
{
    using System;

    /// <summary>
    /// The files that make up the conflict
    /// </summary>
    public class Conflict
    {
        private ConflictFile _clientfile;
        private ConflictFile _serverfile;
        private ConflictFile _resolution;
        private ConflictType _type;
        private ConflictResolutionType _resolutiontype;
        /// <summary>
        /// The array is kept exactly as passed, so later changes to it by the caller show through
        /// ClientChanges.
        /// </summary>
        private Change[] _clientchanges;
        private string _namesuggestionclient;
        private string _namesuggestionserver;
        private int _conflictID;

        /// <summary>
        /// Gets or sets the name suggestion client.
        /// </summary>
        /// <value>The name suggestion client.</value>
        public string NameSuggestionClient
        {
            get { return _namesuggestionclient; }
            set { _namesuggestionclient = value; }
        }

        /// <summary>
        /// Gets or sets the name suggestion server.
        /// </summary>
        /// <value>The name suggestion server.</value>
        public string NameSuggestionServer
        {
            get { return _namesuggestionserver; }
            set { _namesuggestionserver = value; }
        }

        /// <summary>
        /// Gets or sets the client file.
        /// </summary>
        /// <value>The client file.</value>
        public ConflictFile ClientFile
        {
            get { return _clientfile; }
            set { _clientfile = value; }
        }

        /// <summary>
        /// Gets or sets the server file.
        /// </summary>
        /// <value>The server file.</value>
        public ConflictFile ServerFile
        {
            get { return _serverfile; }
            set { _serverfile = value; }
        }

        /// <summary>
        /// Gets or sets the resolution.
        /// </summary>
        /// <value>The resolution.</value>
        public ConflictFile Resolution
        {
            get { return _resolution; }
            set { _resolution = value; }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public ConflictType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Gets or sets the type of the resolution.
        /// </summary>
        /// <value>The type of the resolution.</value>
        public ConflictResolutionType ResolutionType
        {
            get { return _resolutiontype; }
            set { _resolutiontype = value; }
        }

        /// <summary>
        /// Gets the client changes.
        /// </summary>
        /// <value>The client changes.</value>
        public Change[] ClientChanges
        {
            get { return _clientchanges; }
        }

        /// <summary>
        /// Gets or sets the conflict ID.
        /// </summary>
        /// <value>The conflict ID.</value>
        public int ConflictID
        {
            get { return _conflictID; }
            set { _conflictID = value; }
        }

        public bool IsBackup
        {
            // Takes the flag from the client file when there is one, else from the server file. At
            // least one of the two must be set.
            get { return _clientfile != null ? _clientfile.IsBackup : _serverfile.IsBackup; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Conflict"/> class.
        /// </summary>
        /// <param name="clientfile">The clientfile.</param>
        /// <param name="clientnamesuggestion">The clientnamesuggestion.</param>
        /// <param name="serverfile">The serverfile.</param>
        /// <param name="servernamesuggestion">The servernamesuggestion.</param>
        /// <param name="type">The type.</param>
        /// <param name="clientchanges">The changes.</param>
        public Conflict(ConflictFile clientfile, string clientnamesuggestion, ConflictFile serverfile, string servernamesuggestion, ConflictType type, Change[] clientchanges)
        {
            // Resolution, resolution type and conflict ID are left at their defaults. Callers set
            // them through the properties.
            _clientfile = clientfile;
            _namesuggestionclient = clientnamesuggestion;
            _serverfile = serverfile;
            _namesuggestionserver = servernamesuggestion;
            _type = type;
            _clientchanges = clientchanges;
        }

        public override bool Equals(object obj)
        {
            // obj must be a non-null Conflict, because it is cast without a check. Conflicts that
            // differ in whether they have a server file are never equal.
            if(this._serverfile == null && ((Conflict)obj).ServerFile != null)
            {
                return false;
            }

            if (this._serverfile != null && ((Conflict)obj).ServerFile == null)
            {
                return false;
            }

            // Only the Content / non-Content split is compared. Two conflicts of different
            // non-Content types can still be equal.
            if (
                ((this.Type == ConflictType.Content) && (((Conflict)obj).Type != ConflictType.Content)) ||
                ((this.Type != ConflictType.Content) && (((Conflict)obj).Type == ConflictType.Content))
                )
            {
                return false;
            }

            // Without server files only client ids are compared, so ClientFile must be set on both
            // conflicts.
            if (this._serverfile == null && ((Conflict)obj).ServerFile == null)
            {
                return this._clientfile.Id == ((Conflict)obj).ClientFile.Id;
            }

            // The ids match in either orientation: client to client and server to server, or
            // swapped. A conflict seen from the other side counts as the same one.
            return 
                (
                    ((this._clientfile.Id == ((Conflict)obj).ClientFile.Id) &&
                    (this._serverfile.Id == ((Conflict)obj).ServerFile.Id))
                    ||
                    ((this._clientfile.Id == ((Conflict)obj).ServerFile.Id) &&
                    (this._serverfile.Id == ((Conflict)obj).ClientFile.Id))
                );
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
