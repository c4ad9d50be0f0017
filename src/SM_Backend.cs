/*
 * Wraps a native backend library through P/Invoke and turns its defect reports into managed
 * objects. The instance methods forward to static extern functions and return their int results
 * unchanged. After cs_sm_backend_registercallback passes the static delegate to native code, each
 * DefectInfo the native side delivers goes to callback. callback runs it through decodeDefectInfo,
 * which walks the native item and detail arrays and copies images into OpenCV Mats and details
 * into plain classes, then prints the results and writes the images to disk.
 */
using System;
using System.Runtime.InteropServices;
using OpenCvSharp;        

namespace RalsaNo
{
    
    public class SM_Backend
    {
        // Define the callback delegate
        public delegate void CallBack(DefectInfo defect_info);
        // Define a static variable to hold the callback
        private static CallBack m_cb;

        /// <summary>
        /// Managed copy of one native DefectDetail record, filled field by field in
        /// decodeDefectInfo.
        /// </summary>
        public class CSDefectDetail
        {
            public int x = 0;
            public int y = 0;
            public int width = 0;
            public int height = 0;
            public ulong defect_id = 0;
        }
        /// <summary>
        /// Owns a cloned Mat, so its finalizer disposes the image unless something already disposed
        /// it.
        /// </summary>
        public class CSDefectItem
{
            public OpenCvSharp.Mat image = null;
            public CSDefectDetail[] array = null;
            ~CSDefectItem()
            {
                Console.WriteLine("CSDefectItem deconst ------------------------------------------------------------");
                if (image != null && image.IsDisposed == false)
                {
                    image.Dispose();
                }
                image = null;
            }
        }
        /// <summary>
        /// Result of decoding one callback; array holds one entry per native item, in native order.
        /// </summary>
        public class CSDefectInfo
        {
            public int station_id = 0;
            public string data_matrix = null;
            public CSDefectItem[] array = null;
        }
        

        /// <summary>
        /// Passed by value into the callback, so field order and types must match the native
        /// struct; p_item_array points to count contiguous DefectItem records.
        /// </summary>
        public struct DefectInfo
        {
            public int station_id;
            public string data_matrix;
            public int count;
            public IntPtr p_item_array;
        }
        /// <summary>
        /// data is read as height rows of width 8-bit 3-channel pixels, and p_detail_array points
        /// to count contiguous DefectDetail records.
        /// </summary>
        public struct DefectItem
        {
            public IntPtr data;
            public int width;
            public int height;
            public int layout;
            public int count;
            public IntPtr p_detail_array;
        }

        public struct DefectDetail
        {
            public int x;
            public int y;
            public int width;
            public int height;
            public ulong defect_id;
        }

        // Import functions from the C API
        [DllImport("common_backend_c_api", EntryPoint = "sm_backend_create", CallingConvention = CallingConvention.Cdecl)]
        public static extern int backend_create();

        /// <summary>
        /// Each import returns the native int result as is; the Cdecl convention must match how the
        /// native functions are exported.
        /// </summary>
        [DllImport("common_backend_c_api", EntryPoint = "sm_backend_bringup", CallingConvention = CallingConvention.Cdecl)]
        public static extern int backend_bringup();

        [DllImport("common_backend_c_api", EntryPoint = "sm_backend_shutdown", CallingConvention = CallingConvention.Cdecl)]
        public static extern int backend_shutdown();

        [DllImport("common_backend_c_api", EntryPoint = "sm_backend_destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern int backend_destroy();

        [DllImport("common_backend_c_api", EntryPoint = "sm_backend_trigger", CallingConvention = CallingConvention.Cdecl)]
        public static extern int backend_trigger(int station_id);

        [DllImport("common_backend_c_api", EntryPoint = "sm_backend_registercallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int backend_registercallback(CallBack cb);
        



        /// <summary>
        /// Adds a byte offset using 64- or 32-bit arithmetic chosen by IntPtr.Size, e.g. start
        /// 0x1000 plus offset 64 gives 0x1040; any other size returns the zero pointer.
        /// </summary>
        private static IntPtr getIntPtr(System.IntPtr start, int offset)
        {
            System.IntPtr intPtr = new System.IntPtr();
            if (System.IntPtr.Size == 8)
            {
                intPtr = new System.IntPtr(start.ToInt64() + offset);
            }
            else if (System.IntPtr.Size == 4)
            {
                intPtr = new System.IntPtr(start.ToInt32() + offset);
            }
            return intPtr;
        }

        /// <summary>
        /// Builds the managed tree in two nested loops, items then details; a count of zero yields
        /// an empty array, while a negative count makes the array allocation throw.
        /// </summary>
        private static CSDefectInfo decodeDefectInfo(DefectInfo defect_info)
        {
            CSDefectInfo cs_defect_info = new CSDefectInfo();

            cs_defect_info.station_id = defect_info.station_id;
            cs_defect_info.data_matrix = defect_info.data_matrix;
            cs_defect_info.array = new CSDefectItem[defect_info.count];
            Console.WriteLine("defect_info.count=" + defect_info.count);
            for (int i = 0; i < defect_info.count; i++)
            {
                cs_defect_info.array[i] = new CSDefectItem();
                // Items sit contiguously in native memory, so item i starts at p_item_array +
                // i*sizeof(DefectItem), e.g. i=2 with the 32-byte struct of a 64-bit process
                // gives offset 64.
                DefectItem defect_item = (DefectItem)Marshal.PtrToStructure(getIntPtr(defect_info.p_item_array, Marshal.SizeOf(typeof(DefectItem)) * i), typeof(DefectItem));

                // FromPixelData wraps the native buffer without copying, so Clone makes an
                // independent copy that stays valid after the callback returns; e.g. 480 by 640
                // reads 921600 bytes.
                Mat image = Mat.FromPixelData(defect_item.height, defect_item.width, MatType.CV_8UC3, defect_item.data);
                cs_defect_info.array[i].image = image.Clone();
                image.Dispose();
                cs_defect_info.array[i].array = new CSDefectDetail[defect_item.count];
                Console.WriteLine("defect_item.count=" + defect_item.count);
                for (int j = 0; j < defect_item.count; j++)
                {
                    // Same contiguous-offset scheme as items; on a 64-bit process DefectDetail is
                    // 24 bytes, so j=1 reads at offset 24.
                    DefectDetail defect_detail = (DefectDetail)Marshal.PtrToStructure(getIntPtr(defect_item.p_detail_array, Marshal.SizeOf(typeof(DefectDetail)) * j), typeof(DefectDetail));

                    cs_defect_info.array[i].array[j] = new CSDefectDetail();
                    cs_defect_info.array[i].array[j].x = defect_detail.x;
                    cs_defect_info.array[i].array[j].y = defect_detail.y;
                    cs_defect_info.array[i].array[j].width = defect_detail.width;
                    cs_defect_info.array[i].array[j].height = defect_detail.height;
                    cs_defect_info.array[i].array[j].defect_id = defect_detail.defect_id;
                }

            }
            return cs_defect_info;
        }



        public int cs_sm_backend_create()
        {
            return backend_create();
            
        }

        public int cs_sm_backend_bringup()
        {

            return backend_bringup();
            
        }

        /// <summary>
        /// Keeping the delegate in the static m_cb stops the garbage collector from reclaiming it
        /// while native code holds its pointer; calling this again replaces the stored delegate.
        /// </summary>
        public int cs_sm_backend_registercallback()
        {

            m_cb = new CallBack(callback);
            return backend_registercallback(m_cb);

        }
        public int cs_sm_backend_shutdown()
        {

            return backend_shutdown();
            
        }

        public int cs_sm_backend_destroy()
        {

            return backend_destroy();
            
        }
        public int cs_sm_backend_trigger(int station_id)
        {
            return backend_trigger(station_id);
        }

        /// <summary>
        /// Invoked by native code on whatever thread it uses; all decoding finishes before anything
        /// is printed, so every image is already a managed copy.
        /// </summary>
        public static void callback(DefectInfo defect_info)
        {
            Console.WriteLine("SM_Backend::callback + ");
            CSDefectInfo cs_detail_info = decodeDefectInfo(defect_info);
            Console.WriteLine(cs_detail_info.station_id);
            Console.WriteLine(cs_detail_info.data_matrix);

            for(int i=0;i<cs_detail_info.array.Length;i++)
            {
                Console.WriteLine("cs_detail_info.array:" + i);
                // Every item is written to the same relative path, so after the loop the file
                // holds the last item's image.
                Cv2.ImWrite("cs_image.jpg", cs_detail_info.array[i].image);
                for (int j = 0; j < cs_detail_info.array[i].array.Length; j++)
                {
                    Console.WriteLine("cs_detail_info.array[i].array:" + j);
                    Console.WriteLine("cs_detail_info.array[i].x:" + cs_detail_info.array[i].array[j].x);
                    Console.WriteLine("cs_detail_info.array[i].y:" + cs_detail_info.array[i].array[j].y);
                    Console.WriteLine("cs_detail_info.array[i].width:" + cs_detail_info.array[i].array[j].width);
                    Console.WriteLine("cs_detail_info.array[i].height:" + cs_detail_info.array[i].array[j].height);
                    Console.WriteLine("cs_detail_info.array[i].defect_id:" + cs_detail_info.array[i].array[j].defect_id);
                }
            }
            Console.WriteLine("SM_Backend::callback - ");
        } 

        ~SM_Backend()
        {
        }

    }
}
