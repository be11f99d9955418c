-- Stand-in for the Quik terminal's functions that the plug-in calls, over the data a script
-- writes (see sample.lua):
--   info        getInfoParam's values by name; connected: whether isConnected gives 1
--   tables      the terminal's tables by name (getNumberOf, getItem), rows as the terminal gives them
--   params      getParamEx's values by class, code and name (a number is given as "%.6f" text)
--   level2      getQuoteLevel2's books by class and code
--   clients     by firm and client code: ucp (isUcpClient), trade_account (getTrdAccByClientCode),
--               portfolio (getPortfolioInfoEx)
--   events      what the host fires, in order: {delay in seconds, "OnX", arguments...}, or
--               {delay, function} for a change of the data (which may fire callbacks itself)
-- A call for something the data lacks fails with a Lua error, as a failing terminal call.
io.stdout:setvbuf("line")
local unpack = table.unpack or unpack

-- What sendTransaction received, in order.
sent = {}

local function find(call, data, ...)
  for _, key in ipairs({...}) do
    data = data and data[key]
  end
  if data == nil then
    error(call .. ": no data for " .. table.concat({...}, " "), 3)
  end
  return data
end

function getWorkingFolder()
  return terminal_folder
end

function isConnected()
  return connected and 1 or 0
end

function getInfoParam(name)
  return find("getInfoParam", info, name)
end

function getNumberOf(name)
  return #find("getNumberOf", tables, name)
end

function getItem(name, index)
  return find("getItem", tables, name)[index + 1]
end

function getParamEx(class, code, name)
  local value = find("getParamEx", params, class, code, name)
  return {param_value = type(value) == "number" and string.format("%.6f", value) or value, result = "1"}
end

function getQuoteLevel2(class, code)
  return find("getQuoteLevel2", level2, class, code)
end

function Subscribe_Level_II_Quotes(class, code)
  print(string.format("Subscribe_Level_II_Quotes(%q, %q)", class, code))
  return true
end

function sendTransaction(t)
  local keys = {}
  for key in pairs(t) do
    keys[#keys + 1] = key
  end
  table.sort(keys)
  print("sendTransaction")
  for _, key in ipairs(keys) do
    print(string.format("  %s = %q", key, t[key]))
  end
  sent[#sent + 1] = t
  return ""
end

function isUcpClient(firm, client)
  return find("isUcpClient", clients, firm, client).ucp == true
end

function getTrdAccByClientCode(firm, client)
  return find("getTrdAccByClientCode", clients, firm, client).trade_account or ""
end

function getPortfolioInfoEx(firm, client)
  return find("getPortfolioInfoEx", clients, firm, client, "portfolio")
end

-- Fires event i of the data's events.
function fire(i)
  local event = events[i]
  if type(event[2]) == "function" then
    print(string.format("event %d: data change", i))
    event[2]()
  else
    print(string.format("event %d: %s", i, event[2]))
    _G[event[2]](unpack(event, 3))
  end
end
