/*
 * Encrypts and decrypts a password-protected blob laid out as header, salt, IV, AES-CBC ciphertext
 * and an HMAC-SHA256 tag over all preceding bytes. Both directions derive one 64-byte key from the
 * password and salt, using the first half for AES and the second for HMAC, and clear it
 * afterwards.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace BadassVpn
{
public static class RecoveryBackup
{
 /// <summary>
 /// Limit caps an input file; Encrypt's 60000-byte plaintext becomes at most 60088 bytes, well
 /// under it.
 /// </summary>
 static readonly byte[] Header=Encoding.ASCII.GetBytes("BADASS01"); const int Iterations=210000; internal const int Limit=131072;
 static byte[] Random(int size){byte[] b=new byte[size];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return b;}
 /// <summary>
 /// Passwords outside 12–256 characters are rejected here, so both Encrypt and Decrypt throw
 /// FormatException for them.
 /// </summary>
 static byte[] Derive(string password,byte[] salt){if(password==null||password.Length<12||password.Length>256)throw new FormatException();using(var d=new Rfc2898DeriveBytes(password,salt,Iterations,HashAlgorithmName.SHA256))return d.GetBytes(64);}
 /// <summary>
 /// The tag is computed over the stream's contents before it is appended, so it covers header,
 /// salt, IV and ciphertext.
 /// </summary>
 public static byte[] Encrypt(byte[] data,string password){if(data==null||data.Length==0||data.Length>60000)throw new FormatException();byte[] salt=Random(16),iv=Random(16),keys=Derive(password,salt);try{byte[] cipher;using(var a=Aes.Create()){a.Key=Slice(keys,0,32);a.IV=iv;a.Mode=CipherMode.CBC;a.Padding=PaddingMode.PKCS7;using(var t=a.CreateEncryptor())cipher=t.TransformFinalBlock(data,0,data.Length);}using(var m=new MemoryStream()){m.Write(Header,0,8);m.Write(salt,0,16);m.Write(iv,0,16);m.Write(cipher,0,cipher.Length);byte[] body=m.ToArray();using(var h=new HMACSHA256(Slice(keys,32,32))){byte[] tag=h.ComputeHash(body);m.Write(tag,0,tag.Length);}return m.ToArray();}}finally{Array.Clear(keys,0,keys.Length);}}
 static byte[] Slice(byte[] value,int offset,int size){byte[] result=new byte[size];Buffer.BlockCopy(value,offset,result,0,size);return result;}
 /// <summary>
 /// 72 is 8+16+16+32 bytes of framing and 88 adds one cipher block; the tag check ORs all 32
 /// differences before deciding, and decryption runs only after it passes.
 /// </summary>
 public static byte[] Decrypt(byte[] file,string password){if(file==null||file.Length<88||file.Length>Limit||(file.Length-72)%16!=0)throw new FormatException();for(int i=0;i<8;i++)if(file[i]!=Header[i])throw new FormatException();byte[] keys=Derive(password,Slice(file,8,16));try{byte[] computed;using(var h=new HMACSHA256(Slice(keys,32,32)))computed=h.ComputeHash(file,0,file.Length-32);int diff=0;for(int i=0;i<32;i++)diff|=computed[i]^file[file.Length-32+i];if(diff!=0)throw new FormatException();using(var a=Aes.Create()){a.Key=Slice(keys,0,32);a.IV=Slice(file,24,16);a.Mode=CipherMode.CBC;a.Padding=PaddingMode.PKCS7;using(var t=a.CreateDecryptor())return t.TransformFinalBlock(file,40,file.Length-72);}}finally{Array.Clear(keys,0,keys.Length);}}
}
}
