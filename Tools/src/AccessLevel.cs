namespace Tools
{
    /// <summary>
    /// This is the definition of different access levels for particular targets. Targets are for example
    /// machines. The access levels can be:
    /// <p />
    /// <ul>
    ///     <li>NO_ACCESS</li>
    ///     <li>NOT_FOUND</li>
    ///     <li>TIMEOUT</li>
    ///     <li>READ_ONLY</li>
    ///     <li>READ_AND_WRITE</li>
    /// </ul>
    /// </summary>
    public enum AccessLevel
    {
        /// <summary>
        /// Values run 0 to 4 implicitly, so an unset AccessLevel is NO_ACCESS and inserting a
        /// member renumbers later ones.
        /// </summary>
        NO_ACCESS,
        NOT_FOUND,
        TIMEOUT,
        READ_ONLY,
        READ_AND_WRITE
    }
}
