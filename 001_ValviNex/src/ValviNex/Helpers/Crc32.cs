// The CRC-32 checks of downloaded files name Crc32: that is the served Crc32.NET package's
// HashAlgorithm, whose 4 hash bytes come big-endian, as the 8 hex digits in the file names.
global using Crc32 = Force.Crc32.Crc32Algorithm;
