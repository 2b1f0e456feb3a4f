/*
 * Holds JavaScript snippets for a WebKit page that collect media URLs. Source installs lasting
 * hooks that post each new URL to the videoDownload message handler, tagged with the owner value
 * written as __OWNER__. State and Video are one-shot expressions that return URLs read from
 * embedded page data or the first video element.
 */
using System.Collections.Concurrent;
using AIVideoStudio.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform;
using ObjCRuntime;

namespace AIVideoStudio.Mac.Platform;

internal static class MacDouyinCaptureScript
{
    /// <summary>
    /// Hooks fetch, XHR open and responseURL, resource timing entries, and media sources rescanned
    /// on DOM changes, media events and every 500 ms. URLs are resolved against the page, kept only
    /// if http(s), deduplicated and capped at 4096. Media found is muted. Errors are swallowed, and
    /// pagehide stops reporting and tears down the timer and observers.
    /// </summary>
    internal const string Source = """
(function(){
'use strict';
const owner='__OWNER__'; let active=true; const seen=new Set();
function report(value){
 if(!active||!value)return;
 try{const url=new URL(String(value),location.href);if(!/^https?:$/.test(url.protocol)||seen.has(url.href))return;
 // Bound bridge memory and traffic on long-running or hostile pages.
 if(seen.size>=4096)return;seen.add(url.href);
 window.webkit.messageHandlers.videoDownload.postMessage({owner:owner,url:url.href});}catch(_){}
}
function media(){try{document.querySelectorAll('video,audio,source').forEach(v=>{
 report(v.currentSrc);report(v.src);if('muted' in v){v.muted=true;v.volume=0;}
 });}catch(_){}}
try{const original=globalThis.fetch;globalThis.fetch=function(input){
 report(typeof input==='string'||input instanceof URL?input:input&&input.url);
 const result=original.apply(this,arguments);
 // Return the original promise, preserving fetch's result and rejection behavior.
 result.then(response=>{report(response&&response.url);},()=>{});return result;
};}catch(_){}
try{const open=XMLHttpRequest.prototype.open;XMLHttpRequest.prototype.open=function(method,url){
 report(url);this.addEventListener('loadend',()=>report(this.responseURL));return open.apply(this,arguments);
};}catch(_){}
let observer,mutation,timer;
try{performance.getEntriesByType('resource').forEach(e=>report(e.name));
 observer=new PerformanceObserver(list=>list.getEntries().forEach(e=>report(e.name)));
 observer.observe({type:'resource',buffered:true});}catch(_){}
try{mutation=new MutationObserver(media);mutation.observe(document.documentElement||document,{childList:true,subtree:true,attributes:true,attributeFilter:['src']});}catch(_){}
document.addEventListener('loadedmetadata',media,true);document.addEventListener('volumechange',media,true);
document.addEventListener('DOMContentLoaded',media,true);media();timer=setInterval(media,500);
addEventListener('pagehide',()=>{active=false;clearInterval(timer);if(observer)observer.disconnect();if(mutation)mutation.disconnect();},{once:true});
})();
""";
    internal const string State = "(function(){try{let s='';\ntry{if(window._ROUTER_DATA)s+=JSON.stringify(window._ROUTER_DATA);}catch(_){}\nfor(const id of ['RENDER_DATA','__UNIVERSAL_DATA_FOR_REHYDRATION__']){try{const el=document.getElementById(id);if(el&&el.textContent)s+=id==='RENDER_DATA'?decodeURIComponent(el.textContent):el.textContent;}catch(_){}}\ns=s.replace(/\\\\u002F/gi,'/').replace(/\\\\\\//g,'/');\nconst matches=s.match(/https?:\\/\\/[^\"'\\s\\\\]+/g)||[];return matches.slice(0,200).join('\\n');\n}catch(_){return '';}})()";
    /// <summary>
    /// Returns the first video element's currentSrc, falling back to src, or an empty string when
    /// there is no video.
    /// </summary>
    internal const string Video = "(function(){const v=document.querySelector('video');return v?(v.currentSrc||v.src||''):'';})()";
}
