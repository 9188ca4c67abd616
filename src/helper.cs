/*
 * Static utilities: paths of the running assembly, a shrink-to-fit size calculation,
 * password-based Rijndael encryption with its matching decryption, per-user DPAPI protection and a
 * text-file writer. Resizing runs from ResizeBitmap on a file, through ResizeBitmap on a Bitmap,
 * to GetShrinkToFitSize for the target size. The only shared state is the static Log writer.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Reflection;
using System.Windows.Forms;

public class Helper {
    /// 
    /// Reusable code
    ///
    
    private static TextWriter	log = Console.Error;
    
    /// <summary>
    /// Static, separate from GDataHelper.Log, and defaults to standard error.
    /// </summary>
    public static TextWriter Log {
        get {
            return log;
        }
        set {
            log = value;
        }
    }
    
    public static string GetExePath()
    {
        // Location of the assembly holding this code; GetExeDir's result is where
        // GenerateAuthToken looks for google.cer.
        return Assembly.GetExecutingAssembly().Location;
    }
    
    public static string GetExeDir()
    {
        return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }
    
    public static string GetExeName()
    {
        return System.IO.Path.GetFileName(Assembly.GetExecutingAssembly().Location);
    }
    
    /// Resizer for images of all sizes,
    /// manipulating an image of any size to be no larger then a given size.
    public static Size GetShrinkToFitSize(Size src, Size box)
    {
        // A zero box dimension returns 0x0 instead of dividing by zero.
        if (box.Width == 0 || box.Height == 0)
            return new Size(0,0);
            
        double ratio_x = (double)src.Width  / box.Width;
        double ratio_y = (double)src.Height / box.Height;
            
        // A source that already fits keeps its own size and is never enlarged.
        if (ratio_x <= 1.0 && ratio_y <= 1.0) {
            // no resizing
            return new Size(src.Width, src.Height);

        } else if (ratio_x > ratio_y) {
            // Width is the tighter side: width becomes the box width and height scales by the same
            // factor. E.g. 4000x3000 into 800x800 gives ratios 5 and 3.75, ratio_y becomes 0.75,
            // result 800x600.
            ratio_y *= 1.0/ratio_x;
            ratio_x = 1.0;

        } else if (ratio_y > ratio_x) {
            // Height is the tighter side, mirrored.
            ratio_x *= 1.0/ratio_y;
            ratio_y = 1.0;

        } else {
            // With equal ratios, the result is exactly the box.
            ratio_x = ratio_y = 1.0;
        }
        
        return new Size(
            (int)Math.Round(box.Width *ratio_x), 
            (int)Math.Round(box.Height*ratio_y));
    }
    
    public static byte[] Encrypt(byte[] clear_data, byte[] key, byte[] iv)
    {
        MemoryStream         ms = new MemoryStream();
        // Rijndael with the library's default mode and padding (CBC, PKCS7); the key length sets
        // the cipher strength.
        Rijndael             rj = Rijndael.Create();
        
        rj.Key = key;
        rj.IV  = iv;
        
        CryptoStream cs = new CryptoStream(ms, rj.CreateEncryptor(), CryptoStreamMode.Write);
        
        cs.Write(clear_data, 0, clear_data.Length);
        // Closing the CryptoStream writes the final padded block, so ms holds the whole ciphertext
        // only after this.
        cs.Close();
        
        byte[] cipher_data = ms.ToArray();
        
        return cipher_data;
    }
    
    public static string Encrypt(string clear_text, string password)
    {
        // Text is taken as UTF-16 bytes; Decrypt on strings decodes with the same encoding.
        byte[] clear_bytes = System.Text.Encoding.Unicode.GetBytes(clear_text);
        PasswordDeriveBytes key_iv = new PasswordDeriveBytes(password, new byte[]{
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00
        });
        
        // Key (32 bytes) then IV (16 bytes) come from one derived byte stream. The order of these
        // calls matters, and Decrypt on strings repeats it with the same salt array.
        byte[] cipher_data = Encrypt(clear_bytes, key_iv.GetBytes(32), key_iv.GetBytes(16));
        
        return cipher_data == null ? "" : Convert.ToBase64String(cipher_data);
    }
    
    public static byte[] Decrypt(byte[] cipher_data, byte[] key, byte[] iv)
    {
        MemoryStream         ms = new MemoryStream();
        Rijndael             rj = Rijndael.Create();
        
        rj.Key = key;
        rj.IV  = iv;
        
        CryptoStream cs = new CryptoStream(ms, rj.CreateDecryptor(), CryptoStreamMode.Write);
        
        cs.Write(cipher_data, 0, cipher_data.Length);
        // Closing flushes the final block and strips the padding; a wrong key or damaged data can
        // throw CryptographicException here.
        cs.Close();
        
        byte[] clear_data = ms.ToArray();
        
        return clear_data;
    }
    
    public static string Decrypt(string cipher_text, string password)
    {
        // Expects Base64 text from Encrypt on strings with the same password; text that is not
        // Base64 throws FormatException.
        byte[] cipher_data = Convert.FromBase64String(cipher_text);
        PasswordDeriveBytes key_iv = new PasswordDeriveBytes(password, new byte[]{
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00
        });

        byte[] clear_bytes = Decrypt(cipher_data, key_iv.GetBytes(32), key_iv.GetBytes(16));
        
        return System.Text.Encoding.Unicode.GetString(clear_bytes);
    }
    
    /// Protect a string with the current user's own key (DPAPI): no key in the code
    public static string Protect(string clear_text)
    {
        byte[] clear_bytes = System.Text.Encoding.Unicode.GetBytes(clear_text);
        // Bound to the current Windows user; another account cannot unprotect the result.
        return Convert.ToBase64String(ProtectedData.Protect(clear_bytes, null, DataProtectionScope.CurrentUser));
    }
    
    public static string Unprotect(string cipher_text)
    {
        byte[] cipher_data = Convert.FromBase64String(cipher_text);
        return System.Text.Encoding.Unicode.GetString(ProtectedData.Unprotect(cipher_data, null, DataProtectionScope.CurrentUser));
    }
    
    public static bool WriteTextFile(string filepath, string text)
    {
        try {
            // Creates or overwrites the file; any exception returns false.
            using (StreamWriter writer = new StreamWriter(filepath))
                writer.Write(text);
            return true;
        } catch {}
        
        return false;
    }
    
    public static bool ResizeBitmap(string orig_file, string new_file, Size bounds)
    {
        try {
            using (Bitmap bitmap  = new Bitmap(orig_file))
            using (Bitmap rebuild = ResizeBitmap(bitmap, bounds)) {
                // A null from the Bitmap overload means resizing failed.
                if (rebuild == null)
                    return false;
                
                // Saved in the source's own format, e.g. a JPEG stays a JPEG.
                rebuild.Save(new_file, bitmap.RawFormat);
            }
        } catch {
            return false;
        }
        return true;
    }
    
    public static Bitmap ResizeBitmap(Bitmap bitmap, Size bounds)
    {
        try {
            Size   orig_size = bitmap.Size;
            Size   shrink_size = GetShrinkToFitSize(bitmap.Size, bounds);
            
            // Indexed formats become 32bpp ARGB, because Graphics cannot draw onto an indexed
            // bitmap.
            PixelFormat format = (bitmap.PixelFormat & PixelFormat.Indexed) != 0 ? PixelFormat.Format32bppArgb : bitmap.PixelFormat;
            Bitmap newbitmap = new Bitmap(shrink_size.Width, shrink_size.Height, format);
            // Keeps the source's DPI.
            newbitmap.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
            
            //Draw the Canvas
            Graphics imgCanvas = Graphics.FromImage(newbitmap);
            imgCanvas.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Scales the whole source rectangle into the target size with bicubic interpolation.
            imgCanvas.DrawImage(bitmap,
                new Rectangle(Point.Empty, shrink_size),
                new Rectangle(Point.Empty, orig_size),
                GraphicsUnit.Pixel);
            imgCanvas.Dispose();
            
            // replicate EXIF data
            for (int index=0; index<bitmap.PropertyIdList.Length; ++index) {
                // Copies each EXIF property, such as the GPS tags read by ExtractGpsInfo, onto the
                // resized bitmap.
                PropertyItem pi = bitmap.GetPropertyItem(bitmap.PropertyIdList[index]);
                try {
                    newbitmap.SetPropertyItem(pi);
                } catch {}  // a property the host cannot copy is passed over
            }
            
            return newbitmap;

        } catch {
            // Any failure gives null, which the file overload turns into false.
            return null;
        }
    }
}
