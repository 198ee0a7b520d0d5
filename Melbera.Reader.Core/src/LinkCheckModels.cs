/*
 * Defines link-check verdict states and the selectable check providers.
 */
namespace Melbera.Reader;

public enum LinkVerdict { Checking, NotBlocked, Blocked, Unavailable }
public enum LinkCheckProvider { Cloudflare, Quad9, Custom, LocalOnly }
