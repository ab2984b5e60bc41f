/*
 * Rebuilds quantized DCT coefficients for each block from a packed container and passes them to an
 * external encoder. The container is loaded whole into _enhancedFileMs and read in sequence: four
 * 2-byte header values, a DC size stream decoded by the PPMADecoder call, a bit payload for DC, a
 * decoded AC run/size stream, and a bit payload for AC. DC values are rebuilt from one absolute
 * value plus running differences, and AC values are expanded from zero runs and end-of-block
 * markers. The public methods share stream positions and buffers, so they must run in the order
 * Program uses.
 */
using PPMADecoder;
using System;
using System.IO;
using System.Text;

namespace JPEGEnhancer
{
    class DCTCoeffDecoder : IDisposable
    {
        readonly string _pathToEnhancedJPGName;
        readonly string _outputFolder;
        MemoryStream _enhancedFileMs = new MemoryStream();
        MemoryStream _decodedDCByPPM = new MemoryStream();
        MemoryStream _decodedRunAndSizeACByPPM = new MemoryStream();
        MemoryStream _DCBinaryMs = new MemoryStream();
        MemoryStream _ACLevelMs = new MemoryStream();
        MemoryStream _DCmsBy2Bytes = new MemoryStream();
        MemoryStream _ACmsBy2Bytes = new MemoryStream();
        /// <summary>
        /// Holds the last rebuilt DC between Write2ByteDCToMS calls and is seeded by the first,
        /// absolute DC in ReadDCBinaryData; the short cast in that sum wraps on overflow.
        /// </summary>
        short _prevDC = 0;

        /// <summary>
        /// Filled by ReadHeaders from the first 8 bytes of the container and only read by
        /// CreateJPGFromTable.
        /// </summary>
        int[] widthHeightIsColorQuality = new int[4];

        /// <param name="pathToEnhancedJPGName">for example "OutPutEnhancedPatoka\PatokaEnhanced.jpg"</param>
        public DCTCoeffDecoder(string pathToEnhancedJPGName, string outputFolder)
        {
            _pathToEnhancedJPGName = pathToEnhancedJPGName;
            _outputFolder = outputFolder;
        }

        public void ReadMergedDCAndACFromFileToMs()
        {
            JPEGReader.ReadFileToMSBy1Byte(_pathToEnhancedJPGName, _enhancedFileMs);
        }

        public void WriteDCAndACToFile(string fileName)
        {
            // FileMode.Create already truncates; deleting first means an existing file is removed
            // before the new one is written.
            File.Delete(fileName);
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                _DCmsBy2Bytes.Position = 0;
                _ACmsBy2Bytes.Position = 0;
                byte[] toRead = new byte[2];
                // One DC followed by 63 AC values is written per block.
                for (int i = 0; i < _DCmsBy2Bytes.Length / 2; i++)
                {
                    _DCmsBy2Bytes.Read(toRead, 0, 2);
                    fs.Write(toRead, 0, 2);

                    for (int j = 0; j < 63; j++)
                    {
                        _ACmsBy2Bytes.Read(toRead, 0, 2);
                        fs.Write(toRead, 0, 2);
                    }
                }
            }
        }

        public void DecodeDCAndACBinaryData()
        {
            ReadDCBinaryData(_decodedDCByPPM, _DCBinaryMs, _DCmsBy2Bytes);
            ReadACBinaryData(_decodedRunAndSizeACByPPM, _ACLevelMs, _ACmsBy2Bytes);
        }

        public void ReadBinaryAndDecodePPMOfEnhancedDCandACToMemoryStream()
        {
            // Each decode and copy continues from wherever the previous step left _enhancedFileMs,
            // so these four calls must stay in this order.
            DecodePPMPart(_enhancedFileMs, _decodedDCByPPM);
            ReadBinaryData(_DCBinaryMs);
            DecodePPMPart(_enhancedFileMs, _decodedRunAndSizeACByPPM);
            ReadBinaryData(_ACLevelMs);
        }

        public void ReadHeaders()
        {
            for (int i = 0; i < 4; i++)
            {
                var readHeader = new byte[2];
                _enhancedFileMs.Read(readHeader, 0, 2);
                // BitConverter uses the platform byte order, which is little-endian on usual
                // Windows hardware.
                widthHeightIsColorQuality[i] = BitConverter.ToInt16(readHeader, 0);
            }
        }

        public void CreateJPGFromTable(string decodedJpgPath)
        {
            string HeaderAsText(int index) => widthHeightIsColorQuality[index].ToString();
            // Header value 2 equal to 1 selects "3" for the encoder argument, and any other value
            // selects "1".
            string colorSpaceType = widthHeightIsColorQuality[2] == 1 ? "3" : "1";

            // The file name "DecodedEnhancedJPG" passed here matches the name that Program gives
            // to WriteDCAndACToFile.
            string[] arguments = { "NotNecessaryArg", _outputFolder + "\\" + decodedJpgPath, HeaderAsText(0), HeaderAsText(1),
                colorSpaceType, HeaderAsText(3), "EncCheckTwoBytes", "DecodedEnhancedJPG", "C:\\Solmenex\\Programming\\lab2\\test\\watch.pat"
            };

            ExternalExeHelper.LaunchExecutableFile("JPGEnc.exe", arguments);
        }

        private void ReadACBinaryData(Stream runAndLevelSize, Stream binaryStream, Stream decodedMsBy2Bytes)
        {
            binaryStream.Position = 0;
            runAndLevelSize.Position = 0;
            int currentSizeRun;
            int positionInBlock = 0;
            
            using (var reader = new ByteStreamReader(binaryStream))
            {
                while (true)
                {
                    // Run bytes and size bytes alternate in this one stream:
                    // GetValueFromBinaryStream reads the size byte that follows each run byte.
                    currentSizeRun = runAndLevelSize.ReadByte();

                    if (currentSizeRun == -1)
                        break;
                    else if (currentSizeRun == 255)
                    {
                        // A run byte of 255 ends the block: from positionInBlock 60 it writes 3
                        // zeros, and from 0 it writes 63 zeros, making an all-zero block.
                        FillBlock63ByZero(63 - positionInBlock, decodedMsBy2Bytes);
                        positionInBlock = 0;
                    }
                    else
                    {
                        int numberOfZeroes = currentSizeRun;
                        FillBlock63ByZero(numberOfZeroes, decodedMsBy2Bytes);
                        positionInBlock += numberOfZeroes;
                        // The modulo wraps the position once 63 slots are filled, so a block that
                        // fills all 63 AC slots needs no 255 marker.
                        positionInBlock %= 63;

                        short value = GetValueFromBinaryStream(reader, runAndLevelSize);

                        byte[] toWrite = BitConverter.GetBytes(value);
                        decodedMsBy2Bytes.Write(toWrite, 0, 2);
                        positionInBlock++;
                        positionInBlock %= 63;
                    }
                }
            }
        }

        private void FillBlock63ByZero(int countOfZero, Stream decodedMsBy2Bytes)
        {
            byte[] bytesZero = new byte[2];

            for (int i = 0; i < countOfZero; i++)
            {
                decodedMsBy2Bytes.Write(bytesZero, 0, 2);
            }
        }

        private void ReadDCBinaryData(Stream sizeOfDc, Stream binaryStream, Stream decodedMsBy2Bytes)
        {
            binaryStream.Position = 0;
            using (ByteStreamReader reader = new ByteStreamReader(binaryStream))
            {
                sizeOfDc.Position = 0;
                short firstDC = GetValueFromBinaryStream(reader, sizeOfDc);
                _prevDC = firstDC;
                byte[] toWrite = BitConverter.GetBytes(firstDC);
                decodedMsBy2Bytes.Write(toWrite, 0, 2);

                // One size byte exists per DC value, so after the first value, Length - 1
                // differences remain.
                for (int i = 0; i < sizeOfDc.Length - 1; i++)
                {
                    short signedDiff = GetValueFromBinaryStream(reader, sizeOfDc);
                    Write2ByteDCToMS(signedDiff, decodedMsBy2Bytes);
                }
            }
        }
        
        private void Write2ByteDCToMS(short signedDiff, Stream decodedMsBy2Bytes)
        {
            // Each stored DC is a difference added to the previous DC, so a DC of 10
            // followed by difference 3 gives 13.
            short dc = (short)(_prevDC + signedDiff);
            _prevDC = dc;

            byte[] dcData = BitConverter.GetBytes(dc);
            decodedMsBy2Bytes.Write(dcData, 0, 2);
        }

        private short GetValueFromBinaryStream(ByteStreamReader binaryReader, Stream sizes)
        {
            int sizeOfEncodedCoeff = sizes.ReadByte();

            // A size of 0 consumes no bits and stands for a zero value.
            if (sizeOfEncodedCoeff == 0)
                return 0;

            StringBuilder binaryView = new StringBuilder(sizeOfEncodedCoeff);

            for (int i = 0; i < sizeOfEncodedCoeff; i++)
            {
                // Each result of Read is appended as text, so the string holds one character per
                // bit taken from the payload.
                binaryView.Append(binaryReader.Read());
            }

            return ConvertToSignedCoef(binaryView.ToString());
        }

        private short ConvertToSignedCoef(string binaryViewValue)
        {
            StringBuilder buildForInverseBits = new StringBuilder(binaryViewValue.Length);

            // A leading 0 marks a negative value, as in JPEG magnitude coding: "010" is inverted
            // to "101" = 5 and returns -5, while "110" returns 6.
            if (binaryViewValue[0] == '0')
            {
                foreach (var b in binaryViewValue)
                {
                    int bit = (int)char.GetNumericValue(b);
                    int invers = (bit + 1) % 2;
                    buildForInverseBits.Append(invers);
                }
                return (short)-Convert.ToInt16(buildForInverseBits.ToString(), 2);
            }
            else
                return Convert.ToInt16(binaryViewValue, 2);
        }

        private void ReadBinaryData(Stream memoryStreamWithBinaryData)
        {
            int currentByte;
            do
            {
                currentByte = _enhancedFileMs.ReadByte();
            } while (currentByte == 255);
            _enhancedFileMs.Position--;

            byte[] sizeOfBinaryData = new byte[4];
            _enhancedFileMs.Read(sizeOfBinaryData, 0, 4);

            int sizeOfBinaryDataInBits = BitConverter.ToInt32(sizeOfBinaryData, 0);
            // The length counts bits, so it is rounded up to whole bytes: 13 bits copy 2 bytes.
            int sizeOfBinaryDataIn8bitUnsigned = (int)Math.Ceiling(sizeOfBinaryDataInBits / 8.0);

            for (int i = 0; i < sizeOfBinaryDataIn8bitUnsigned; i++)
            {
                // The bytes are appended at the target's current position, so a second call on the
                // same stream would add to it.
                memoryStreamWithBinaryData.WriteByte((byte)_enhancedFileMs.ReadByte());
            }
        }

        private void DecodePPMPart(MemoryStream encodedMS, MemoryStream decodedMS)
        {
            PPMADecoder.Program.DecodeMemoryStream(encodedMS, decodedMS);
        }

        private void ReadPartOfEnhancedFile(Stream memoryStream)
        {
        }

        /// <summary>
        /// Dispose all stream objects
        /// </summary>
        public void Dispose()
        {
            _enhancedFileMs?.Dispose();
            _decodedDCByPPM?.Dispose();
            _decodedRunAndSizeACByPPM?.Dispose();
            _DCBinaryMs?.Dispose();
            _ACLevelMs?.Dispose();
            _ACmsBy2Bytes?.Dispose();
            _DCmsBy2Bytes?.Dispose();
        }
    }
}
