namespace RalriFen.Client.Advanced
{
    using System;
    using System.Globalization;
    using System.Reflection;

    /// <summary>
    /// Represents version numbers of server and client components.
    /// </summary>
    public struct VersionNumber : IEquatable<VersionNumber>
    {
        /// <summary>
        /// Represents the currently executing version.
        /// </summary>
        public static readonly VersionNumber CurrentVersion = 
          new VersionNumber(new AssemblyName(Assembly.GetExecutingAssembly().FullName).Version);

        /// <summary>
        /// Packed into an int with major in bits 24 to 31, minor in bits 16 to 23 and build in bits
        /// 0 to 15; see the explicit int conversion.
        /// </summary>
        private readonly byte major;
        private readonly byte minor;
        private readonly short build;

        /// <summary>
        /// Initializes a new instance of the <see cref="VersionNumber"/> structure using the specified major,
        /// minor, and update version numbers.
        /// </summary>
        /// <param name="major">
        /// The major number of this version.
        /// </param>
        /// <param name="minor">
        /// The minor number of this version.
        /// </param>
        /// <param name="build">
        /// The update number of this version.
        /// </param>
        public VersionNumber(byte major, byte minor, short build)
        {
            this.major = major;
            this.minor = minor;
            this.build = build;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VersionNumber"/> structure using the specified version
        /// number.
        /// </summary>
        /// <param name="version">
        /// The version.
        /// </param>
        public VersionNumber(VersionNumber version)
        {
            this.major = version.major;
            this.minor = version.minor;
            this.build = version.build;
        }

        /// <summary>
        /// Reverses the explicit int conversion. Example: 0x06450CDE gives 6.69.3294. A low half of
        /// 0xFFFF becomes build -1, which matches what the conversion packs for -1.
        /// </summary>
        internal VersionNumber(int version)
        {
            this.major = (byte)(((version >> 24) & 0xFF));
            this.minor = (byte)(((version >> 16) & 0xFF));
            this.build = (short)((version & 0xFFFF));
        }

        private VersionNumber(Version version)
        {
            // In the default unchecked context these casts truncate silently. A major of 300
            // becomes 44, and a build above 32767 wraps to a negative number.
            this.major = (byte)version.Major;
            this.minor = (byte)version.Minor;
            this.build = (short)version.Build;
        }

        /// <summary>
        /// Gets the major number of this version.
        /// </summary>
        /// <value>
        /// A <see cref="byte"/> containing the major number of this version.
        /// </value>
        public byte Major
        {
            get { return this.major; }
        }

        /// <summary>
        /// Gets the minor number of this version.
        /// </summary>
        /// <value>
        /// A <see cref="byte"/> containing the minor number of this version.
        /// </value>
        public byte Minor
        {
            get { return this.minor; }
        }

        /// <summary>
        /// Gets the update number of this version.
        /// </summary>
        /// <value>
        /// A <see cref="short"/> containing the update number of this version.
        /// </value>
        public short Build
        {
            get { return this.build; }
        }

        /// <summary>
        /// Returns a value that indicates whether the two specified versions are equal.
        /// </summary>
        /// <param name="version1">
        /// The first version to compare.
        /// </param>
        /// <param name="version2">
        /// The second version to compare.
        /// </param>
        /// <returns>
        /// <c>true</c> if the two versions are equal; otherwise <c>false</c>.
        /// </returns>
        public static bool operator ==(VersionNumber version1, VersionNumber version2)
        {
            return version1.Equals(version2);
        }

        /// <summary>
        /// Returns a value that indicates whether the two specified versions are not equal.
        /// </summary>
        /// <param name="version1">
        /// The first version to compare.
        /// </param>
        /// <param name="version2">
        /// The second version to compare.
        /// </param>
        /// <returns>
        /// <c>true</c> if the two versions are not equal; otherwise<c>false</c>.
        /// </returns>
        public static bool operator !=(VersionNumber version1, VersionNumber version2)
        {
            return !version1.Equals(version2);
        }

        /// <summary>
        /// Converts the current <see cref="VersionNumber"/> object to its equivalent integer representation.
        /// </summary>
        /// <param name="version">
        /// The version to convert.
        /// </param>
        /// <returns>
        /// The integer representation of the value of the current VersionNumber object.
        /// </returns>
        public static explicit operator int(VersionNumber version)
        {
            // Build goes through ushort so a negative build fills only the low 16 bits instead of
            // sign-extending over major and minor. Example: 6.69.3294 gives 0x06450CDE. A major of
            // 128 or more makes the result negative.
            return ((version.major << 24) | (version.minor << 16) | (ushort)version.build);
        }

        /// <summary>
        /// Determines whether this object represents the same version as another version. 
        /// </summary>
        /// <param name="other">
        /// VersionNumber to compare to this object. 
        /// </param>
        /// <returns>
        /// true if the other parameter represents the same version as this object; otherwise, false.
        /// </returns>
        public bool Equals(VersionNumber other)
        {
            return this.Major == other.Major && this.Minor == other.Minor && this.Build == other.Build;
        }

        /// <summary>
        /// Returns a value that indicates whether the current instance is equal to a specified object.
        /// </summary>
        /// <param name="obj">
        /// The object to compare to the current instance.
        /// </param>
        /// <returns>
        /// true if the obj parameter is a VersionNumber and its value is equal to the value of the current
        /// VersionNumber; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Null, or any object that is not a VersionNumber, compares unequal.
            return obj is VersionNumber && this.Equals((VersionNumber)obj);
        }

        /// <summary>
        /// Returns a version number composed of the major component, minor component, and update component separated by 
        /// a period delimiter. 
        /// </summary>
        /// <returns>
        /// Returns a System.String instance containing the version number.
        /// </returns>
        public override string ToString()
        {
            // Minor is padded to two digits and build to four, so 6.5.12 prints as "6.05.0012".
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1:d2}.{2:d4}", this.major, this.minor, this.build);
        }

        /// <summary>
        /// Returns a hash code for the current VersionNumber object. 
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // The packed int is unique for each version, so equal versions hash the same and
            // distinct versions never collide.
            return (int)this;
        }
    }
}
