// 替身：代替 RALVAVEX.Cache 包（无法获取），只含 WorkWeiXinMessageClient 调用的成员。
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Threading.Tasks;

namespace RALVAVEX.Cache
{
    public interface ICacheManager
    {
        Task<T> GetAsync<T>(string key);

        /// <summary>
        /// 写入缓存，expireMinutes 为有效期（分钟）；region 与两个开关的含义调用方未体现，此处不使用
        /// </summary>
        Task SetAsync<T>(string key, T value, int expireMinutes, string region, bool option1, bool option2);

        /// <summary>
        /// 给已存在的键重新设定有效期
        /// </summary>
        Task ExpireAsync(string key, TimeSpan expiry);
    }

    /// <summary>
    /// 内存缓存，过期后读取为默认值
    /// </summary>
    public class MemoryCacheManager : ICacheManager
    {
        private readonly MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        public Task<T> GetAsync<T>(string key)
        {
            return Task.FromResult(_cache.TryGetValue(key, out T value) ? value : default);
        }

        public Task SetAsync<T>(string key, T value, int expireMinutes, string region, bool option1, bool option2)
        {
            _cache.Set(key, value, TimeSpan.FromMinutes(expireMinutes));
            return Task.CompletedTask;
        }

        public Task ExpireAsync(string key, TimeSpan expiry)
        {
            if (_cache.TryGetValue(key, out object value))
            {
                _cache.Set(key, value, expiry);
            }
            return Task.CompletedTask;
        }
    }
}
