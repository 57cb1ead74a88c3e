/*
 * Models an offline usage lease with a fixed-length validity window and a renewal window at its
 * end, and decides when a replacement is fetched. Times are whole seconds. The constructor rejects
 * any window whose length or renewal lead differs from the constants, and the two check methods
 * test this against shared vectors and boundary cases.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
sealed class OfflineLease{
 internal const long ValidSeconds=2592000;
 internal const long RenewalLeadSeconds=604800;
 internal readonly string Product;internal readonly long Issued;internal readonly long RenewAfter;internal readonly long Expires;
 internal OfflineLease(string product,long issued,long renewAfter,long expires){
  if(product!="jelly-loop"&&product!="tokyo-1989")throw new ArgumentException("Unknown lease policy");
  // Both differences must match exactly, so timestamps in milliseconds, or shifted by a single
  // second, are rejected.
  if(issued<0||expires<=issued||expires-issued!=ValidSeconds||renewAfter!=expires-RenewalLeadSeconds||renewAfter<issued)throw new InvalidDataException("Invalid lease window");
  Product=product;Issued=issued;RenewAfter=renewAfter;Expires=expires;
 }
 /// <summary>
 /// Half-open: usable from Issued up to, but not including, Expires.
 /// </summary>
 internal bool CanUse(long now){return Issued<=now&&now<Expires;}
 /// <summary>
 /// True from RenewAfter until Expires. After expiry, RecoverExpired is the only path to a
 /// replacement.
 /// </summary>
 internal bool RenewalDue(long now){return now>=RenewAfter&&now<Expires;}
 internal OfflineLease Refresh(long now,Func<OfflineLease> fetchVerified){
  if(!RenewalDue(now))return this;
  // Invoke the verified-lease fetch only inside the renewal window.
  return AcceptReplacement(now,fetchVerified());
 }
 // After local expiry, fetch a server-verified replacement.
 internal OfflineLease RecoverExpired(long now,Func<OfflineLease> fetchVerified){if(now<Expires)return this;return AcceptReplacement(now,fetchVerified());}
 OfflineLease AcceptReplacement(long now,OfflineLease next){
  // Accept a replacement for the same product that is usable at `now` and expires later; otherwise preserve this lease.
  if(next==null||next.Product!=Product||!next.CanUse(now)||next.Issued<Issued||next.Expires<=Expires)
   return this;
  return next;
 }
 internal static bool CheckSharedVectors(string file){
  // Requires exactly four cases, each read as [now, canUse, renewalDue]. A vector window the
  // constructor rejects throws instead of returning false.
  var contract=new JavaScriptSerializer().Deserialize<Contract>(File.ReadAllText(file));var v=contract.leaseTimeProfile.vectors;if(v.cases.Length!=4)return false;
  foreach(var product in new[]{"jelly-loop","tokyo-1989"}){var lease=new OfflineLease(product,v.issuedAt,v.renewAfter,v.expiresAt);
   foreach(var c in v.cases){var now=Convert.ToInt64(c[0]);if(lease.CanUse(now)!=(bool)c[1]||lease.RenewalDue(now)!=(bool)c[2])return false;}}
  return true;}
public sealed class Contract{public TimeProfile leaseTimeProfile{get;set;}}
public sealed class TimeProfile{public Vectors vectors{get;set;}}
public sealed class Vectors{public long issuedAt{get;set;}public long renewAfter{get;set;}public long expiresAt{get;set;}public object[][] cases{get;set;}}
 internal static bool CheckBoundaries(){
  // With issued 1800000000, expiry is 1802592000 and renew is 1801987200.
  long issued=1800000000,expiry=issued+ValidSeconds,renew=expiry-RenewalLeadSeconds;foreach(var product in new[]{"jelly-loop","tokyo-1989"}){
  var lease=new OfflineLease(product,issued,renew,expiry);long[][] malformed={new[]{issued*1000,renew*1000,expiry*1000},new[]{issued*1000,renew,expiry},new[]{issued,renew*1000,expiry},new[]{issued,renew,expiry*1000},new[]{issued,issued+90,issued+120}};foreach(var values in malformed){try{new OfflineLease(product,values[0],values[1],values[2]);return false;}catch(InvalidDataException){}}
  if(lease.CanUse(issued*1000)||lease.RenewalDue(issued*1000))return false;
  int calls=0;Func<OfflineLease> renewFn=()=>{++calls;return null;};if(!ReferenceEquals(lease.Refresh(renew-1,renewFn),lease)||calls!=0||!lease.CanUse(renew-1))return false;
  // Fetch runs only at renew and expiry-1, and its null result keeps the current lease, which
  // gives calls == 2 below.
  foreach(var now in new[]{renew,expiry-1,expiry,expiry+1}){if(!ReferenceEquals(lease.Refresh(now,renewFn),lease)||lease.CanUse(now)!=(now<expiry))return false;}
  if(calls!=2||lease.CanUse(issued-1))return false;
  // A fresh replacement is accepted through Refresh inside the renewal window and through
  // RecoverExpired after expiry, and it must not be usable at its own Expires.
  foreach(var now in new[]{renew,expiry+1}){var next=new OfflineLease(product,now,now+ValidSeconds-RenewalLeadSeconds,now+ValidSeconds);var result=now>=expiry?lease.RecoverExpired(now,()=>next):lease.Refresh(now,()=>next);if(!ReferenceEquals(result,next)||!next.CanUse(now)||next.CanUse(next.Expires))return false;}
  try{new OfflineLease(product,issued,renew-1,expiry-1);return false;}catch(InvalidDataException){}
  try{new OfflineLease(product,issued,renew+1,expiry+1);return false;}catch(InvalidDataException){}
 }return true;}
}
