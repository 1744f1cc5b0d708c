/*
 * A growable circular byte queue: Add and AddString write at m_top, the Read methods consume from
 * m_bottom, and both indices wrap at bufSize. When a write would fill the array, the contents are
 * copied in order into a new array twice as large. The copies alternate between buf1 and buf2, so
 * data always points at the live array. GetData reads without consuming, while ReadAvailable and
 * Clear reset both indices to zero.
 */
using System;
using System.Threading;

namespace BelraBex
{
    public class CSmartBuffer
    {
        ReaderWriterLock rwLock;

        private byte[] data;
        private byte[] buf1;
        private byte[] buf2;

        private int m_bottom;
        private int m_top;
        private int m_size;

        /// <summary>
        /// Current capacity in bytes. It starts at 1024 and doubles on each expansion, and every
        /// wrap check compares against it.
        /// </summary>
        private int bufSize = 1024;

        public CSmartBuffer()
        {
            buf1 = new byte[bufSize];
            data = buf1;
            buf2 = null;

            rwLock = new ReaderWriterLock();
        }

        public void Add(byte ch)
        {
            // m_size is raised before the check. With bufSize 1024, a buffer holding 1023 bytes
            // grows on the next Add: 1024 + 1 > 1024 calls ExpandBuffer, which copies 1023 bytes,
            // and the new byte lands at index 1023 of the 2048-byte array.
            m_size++;

            if (m_size + 1 > bufSize)
            {
                ExpandBuffer();
            }

            data[m_top] = ch;
            m_top++;

            if (m_top >= bufSize)
            {
                m_top = 0;
            }
        }

        private void ExpandBuffer()
        {
            int oldSize = bufSize;
            // Exactly one of buf1 and buf2 is non-null at a time. The new array takes the free
            // slot and the old one is dropped.
            bufSize = bufSize + bufSize;

            if (buf2 == null)
            {
                buf2 = new byte[bufSize];
                CopyOrdered(buf1, buf2, oldSize);
                buf1 = null;
                data = buf2;

                return;
            }

            if (buf1 == null)
            {
                buf1 = new byte[bufSize];
                CopyOrdered(buf2, buf1, oldSize);
                buf2 = null;
                data = buf1;
            }
        }

        private void CopyOrdered(byte[] source, byte[] target, int oldSize)
        {
            // The pending byte is already counted in m_size
            int count = m_size - 1;

            for (int i = 0; i < count; i++)
            {
                // Unrolls the ring so the oldest byte goes to index 0. Afterwards m_bottom is 0
                // and m_top points just past the last copied byte.
                target[i] = source[(m_bottom + i) % oldSize];
            }

            m_bottom = 0;
            m_top = count;
        }

        public string GetData()
        {
            String str = "";
            int tmpBottom;

            if (m_size == 0) return str;

            tmpBottom = m_bottom;

            for (int i = 0; i < m_size; i++)
            {
                // Appending a byte to a string adds its decimal text, so byte 65 adds "65". The
                // walk uses a copy of m_bottom, which leaves the queue unchanged.
                str = str + data[tmpBottom];
                tmpBottom++;

                if (tmpBottom >= bufSize)
                {
                    tmpBottom = 0;
                }
            }

            return str;
        }

        public void AddString(String str)
        {
            for (int i = 0; i < str.Length; i++)
            {
                // Convert.ToByte throws OverflowException for characters above 255, and the bytes
                // added before that character stay in the buffer.
                Add(Convert.ToByte(str[i]));
            }
        }

        public int GetSize()
        {
            return m_size;
        }

        public bool IsEmpty()
        {
            return m_size <= 0;
        }

        public bool ReadByte(ref byte bt)
        {
            if (m_size <= 0) return false;

            // Read the next byte and decrement the m_size
            bt = data[m_bottom];
            m_bottom++;
            m_size--;

            // Check bounds
            if (m_bottom >= bufSize)
            {
                m_bottom = 0;
            }

            return true;
        }

        public int ReadBytes(int nSize, byte[] ch)
        {
            // The caller's array must hold at least the returned count. nSize is clamped to
            // m_size, so asking for more returns fewer bytes.
            int nAvailable = m_size;

            // Ask for more than we have? Send what's left.
            if (nAvailable < nSize)
            {
                nSize = nAvailable;
            }

            // Fill the return byte array
            for (int i = 0; i < nSize; i++)
            {
                ch[i] = data[m_bottom];
                m_bottom++;
                m_size--;

                // Check bounds
                if (m_bottom >= bufSize)
                {
                    m_bottom = 0;
                }
            }

            return nSize;
        }

        public int ReadAvailable(ref String str)
        {
            str = "";
            int nAvailable = m_size;

            for (int i = 0; i < nAvailable; i++)
            {
                // Each byte becomes the char with the same code.
                str = str + ((Char)data[m_bottom]);
                m_bottom++;
                m_size--;

                if (m_bottom >= bufSize)
                {
                    m_bottom = 0;
                }
            }

            // The buffer is empty, reset pointers
            m_bottom = 0;
            m_top = 0;

            return nAvailable;
        }

        public void Clear()
        {
            m_size = m_bottom = m_top = 0;
        }
    }
}
